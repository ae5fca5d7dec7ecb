-- lernverlauf.s3db - bundled database (schema + minimal content seed)
-- Build: sqlite3 lernverlauf.s3db < lernverlauf.sql
--
-- Conventions (see shared schema notes):
--  * klasse_<T> link tables have no id; sort/readonly live only there.
--  * content tables never carry klasse_id, schueler_id, lernstand_id or fehler_id.
--  * date columns are declared lowercase `timestamp` (yyyy-MM-dd HH:mm:ss) or `date` (yyyy-MM-dd).
--  * no learner, examiner, setting, remark or own-element rows are shipped.

BEGIN TRANSACTION;

-- =====================================================================
-- System
-- =====================================================================
CREATE TABLE metadata (key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE klassen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, gruppe INTEGER NOT NULL, sort INTEGER, aktiv INTEGER);
CREATE TABLE kompetenzbereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE fahrlehrer (id INTEGER PRIMARY KEY, vorname TEXT, nachname TEXT, fahrlehrernummer TEXT);
CREATE TABLE einstellungen (schluessel TEXT PRIMARY KEY, wert TEXT);
CREATE TABLE eigeneelemente (id TEXT PRIMARY KEY, art TEXT, inhalt TEXT, geloescht INTEGER NOT NULL DEFAULT 0, aktiviert INTEGER NOT NULL DEFAULT 1);
CREATE TABLE bemerkungen (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, datakey TEXT, bereich TEXT, bemerkung TEXT, bemerkungskizze TEXT, zeit timestamp);
CREATE TABLE erprobung_bemerkungen (id INTEGER PRIMARY KEY, bereich TEXT, bemerkung TEXT, screenshot TEXT, zeit timestamp);

INSERT INTO metadata VALUES ('dbversion', '1');
INSERT INTO klassen VALUES (5, 'B', 2, 1, 1), (18, 'B197', 2, 2, 1);
INSERT INTO kompetenzbereiche VALUES
  (1, 'Verkehrsbeobachtung'),
  (2, 'Fahrzeugpositionierung'),
  (3, 'Geschwindigkeitsanpassung'),
  (4, 'Kommunikation'),
  (5, 'Fahrzeugbedienung/umweltbewusste Fahrweise');

-- =====================================================================
-- Learner data (all empty)
-- =====================================================================
CREATE TABLE schueler (id INTEGER PRIMARY KEY, identifier TEXT, vorname TEXT, nachname TEXT, geburtsdatum date, fahrlehrer_id INTEGER NOT NULL DEFAULT 0, klasse_id INTEGER, abgeschlossen INTEGER, transferstatus INTEGER, uebersichtdokument TEXT, datenversion TEXT);
CREATE TABLE schueler_klassen (schueler_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL);
CREATE TABLE schueler_zusatzinfos (schueler_id INTEGER NOT NULL, feld TEXT, wert TEXT);
CREATE TABLE schueler_fahrstunden (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, fahrlehrer_id INTEGER, typ_id INTEGER, start timestamp, ende timestamp, datum date, erinnerung TEXT, unterschriftschueler TEXT, unterschriftfahrlehrer TEXT,
  uebung INTEGER, uebunggfa INTEGER, uebungzeitvon TEXT, uebungzeitbis TEXT, uebungdauer INTEGER,
  ueberland INTEGER, ueberlandgfa INTEGER, ueberlandzeitvon TEXT, ueberlandzeitbis TEXT, ueberlanddauer INTEGER,
  autobahn INTEGER, autobahngfa INTEGER, autobahnzeitvon TEXT, autobahnzeitbis TEXT, autobahndauer INTEGER,
  nacht INTEGER, nachtgfa INTEGER, nachtzeitvon TEXT, nachtzeitbis TEXT, nachtdauer INTEGER);
CREATE TABLE schueler_eigeneelemente (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, element_id TEXT, lernstand_id INTEGER, typ_id INTEGER DEFAULT 0, anzahl INTEGER, zeit timestamp);
CREATE TABLE schueler_abschlussmarkierungen (schueler_id INTEGER NOT NULL, klasse_id INTEGER, datakey TEXT, dataid INTEGER, groupid INTEGER, subgroupid INTEGER);
CREATE TABLE schueler_schlechtbewertungen (schueler_id INTEGER NOT NULL, klasse_id INTEGER, datakey TEXT, dataid INTEGER, groupid INTEGER, subgroupid INTEGER);

-- documentation per area
CREATE TABLE schueler_fahraufgabe_dokumentation (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, zeit timestamp, fahraufgabe_id INTEGER, teilfahraufgabenaufgabe_id INTEGER);
CREATE TABLE schueler_ausbildungsfahrt_dokumentation (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, zeit timestamp, ausbildungsfahrt_id INTEGER, ausbildungsfahrtenteil_id INTEGER);
CREATE TABLE schueler_pruefungsvorbereitung_dokumentation (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, zeit timestamp, teilfahraufgabe_id INTEGER);
CREATE TABLE schueler_grundfahraufgabe_dokumentation (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, zeit timestamp, grundfahraufgabebereich_id INTEGER, grundfahraufgabe_id INTEGER);
CREATE TABLE schueler_basisausbildungaufgabe_dokumentation (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, zeit timestamp, basisausbildungaufgabe_id INTEGER, basisausbildungunteraufgabe_id INTEGER);
CREATE TABLE schueler_fahrtechnischerabschluss_dokumentation (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, zeit timestamp, fahrtechnischerabschluss_id INTEGER);
CREATE TABLE schueler_fahrtechnischevorbereitung_dokumentation (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, zeit timestamp, fahrtechnischevorbereitung_id INTEGER);

-- documentation ratings (no pruefungsvorbereitung table)
CREATE TABLE schueler_fahraufgabe_dokumentationbewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, bewertung INTEGER, zeit timestamp, fahraufgabe_id INTEGER);
CREATE TABLE schueler_ausbildungsfahrt_dokumentationbewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, bewertung INTEGER, zeit timestamp, ausbildungsfahrt_id INTEGER);
CREATE TABLE schueler_grundfahraufgabe_dokumentationbewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, bewertung INTEGER, zeit timestamp, grundfahraufgabebereich_id INTEGER);
CREATE TABLE schueler_basisausbildungaufgabe_dokumentationbewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, bewertung INTEGER, zeit timestamp, basisausbildungaufgabe_id INTEGER);
CREATE TABLE schueler_fahrtechnischerabschluss_dokumentationbewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_fahrtechnischevorbereitung_dokumentationbewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, typ_id INTEGER, bewertung INTEGER, zeit timestamp);

-- remark tables only touched by the class fix-up at start (SetMultiClasses)
CREATE TABLE schueler_bemerkung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_fahraufgabe_bemerkung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_ausbildungsfahrt_bemerkung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_basisausbildungaufgabe_bemerkung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_grundfahraufgabe_bemerkung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_pruefungsvorbereitung_bemerkung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_fahrtechnischerabschluss_bemerkung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_fahrtechnischevorbereitung_bemerkung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_fahrtechnischerabschluss_pruefungsvorbereitung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);
CREATE TABLE schueler_fahrtechnischevorbereitung_pruefungsvorbereitung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER);

-- chosen solutions
CREATE TABLE schueler_fahraufgabe_loesungen (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, fahraufgabe_id INTEGER, loesung_id INTEGER, zeit timestamp);
CREATE TABLE schueler_ausbildungsfahrt_loesungen (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, ausbildungsfahrt_id INTEGER, loesung_id INTEGER, zeit timestamp);

-- assessments: lernstand (abgeschlossen NULL = open), faults (no typ_id), end rating, deactivations, preparation/finish ratings
CREATE TABLE schueler_fahraufgabebeurteilung_lernstand (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, fahrstunde_id INTEGER, abgeschlossen INTEGER, zeit timestamp);
CREATE TABLE schueler_fahraufgabebeurteilung_fehler (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, fehler_id INTEGER, anzahl INTEGER, zeit timestamp, teilfahraufgabe_id INTEGER, teilfahraufgabenaufgabe_id INTEGER);
CREATE TABLE schueler_fahraufgabebeurteilung_abschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, einschaetzung_id INTEGER, einschaetzung_schueler_id INTEGER, einschaetzung_lehrer_id INTEGER, loesungen TEXT, bemerkungen TEXT, gueltig INTEGER NOT NULL DEFAULT 1, zeit timestamp);
CREATE TABLE schueler_fahraufgabebeurteilung_deaktivierung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahraufgabe_id INTEGER, zeit timestamp);
CREATE TABLE schueler_fahraufgabebeurteilung_fahrtechnischerabschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischerabschluss_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_fahraufgabebeurteilung_fahrtechnischevorbereitung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischevorbereitung_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_fahraufgabebeurteilung_bewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, typ_id INTEGER, wertung_id INTEGER, zeit timestamp, teilfahraufgabe_id INTEGER, teilfahraufgabenaufgabe_id INTEGER);

CREATE TABLE schueler_basisausbildungaufgabebeurteilung_lernstand (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, fahrstunde_id INTEGER, abgeschlossen INTEGER, zeit timestamp);
CREATE TABLE schueler_basisausbildungaufgabebeurteilung_fehler (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, fehler_id INTEGER, anzahl INTEGER, zeit timestamp, basisausbildungaufgabe_id INTEGER, basisausbildungunteraufgabe_id INTEGER);
CREATE TABLE schueler_basisausbildungaufgabebeurteilung_abschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, einschaetzung_id INTEGER, einschaetzung_schueler_id INTEGER, einschaetzung_lehrer_id INTEGER, loesungen TEXT, bemerkungen TEXT, gueltig INTEGER NOT NULL DEFAULT 1, zeit timestamp);
CREATE TABLE schueler_basisausbildungaufgabebeurteilung_deaktivierung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, basisausbildungaufgabe_id INTEGER, zeit timestamp);
CREATE TABLE schueler_basisausbildungaufgabebeurteilung_fahrtechnischerabschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischerabschluss_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_basisausbildungaufgabebeurteilung_fahrtechnischevorbereitung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischevorbereitung_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_basisausbildungaufgabebeurteilung_bewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, typ_id INTEGER, wertung_id INTEGER, zeit timestamp, basisausbildungaufgabe_id INTEGER, basisausbildungunteraufgabe_id INTEGER);

CREATE TABLE schueler_ausbildungsfahrtbeurteilung_lernstand (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, fahrstunde_id INTEGER, abgeschlossen INTEGER, zeit timestamp, ausbildungsfahrt_id INTEGER);
CREATE TABLE schueler_ausbildungsfahrtbeurteilung_fehler (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, fehler_id INTEGER, anzahl INTEGER, zeit timestamp, ausbildungsfahrtbereich_id INTEGER, ausbildungsfahrt_id INTEGER, ausbildungsfahrtenteil_id INTEGER);
CREATE TABLE schueler_ausbildungsfahrtbeurteilung_abschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, einschaetzung_id INTEGER, einschaetzung_schueler_id INTEGER, einschaetzung_lehrer_id INTEGER, loesungen TEXT, bemerkungen TEXT, gueltig INTEGER NOT NULL DEFAULT 1, zeit timestamp, ausbildungsfahrt_id INTEGER);
CREATE TABLE schueler_ausbildungsfahrtbeurteilung_deaktivierung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, ausbildungsfahrt_id INTEGER, zeit timestamp);
CREATE TABLE schueler_ausbildungsfahrtbeurteilung_fahrtechnischerabschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischerabschluss_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_ausbildungsfahrtbeurteilung_fahrtechnischevorbereitung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischevorbereitung_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_ausbildungsfahrtbeurteilung_bewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, typ_id INTEGER, wertung_id INTEGER, zeit timestamp, ausbildungsfahrt_id INTEGER, ausbildungsfahrtenteil_id INTEGER);

CREATE TABLE schueler_pruefungsvorbereitungbeurteilung_lernstand (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, fahrstunde_id INTEGER, abgeschlossen INTEGER, zeit timestamp);
CREATE TABLE schueler_pruefungsvorbereitungbeurteilung_fehler (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, fehler_id INTEGER, anzahl INTEGER, zeit timestamp, fahraufgabe_id INTEGER, teilfahraufgabe_id INTEGER);
CREATE TABLE schueler_pruefungsvorbereitungbeurteilung_abschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, einschaetzung_id INTEGER, einschaetzung_schueler_id INTEGER, einschaetzung_lehrer_id INTEGER, loesungen TEXT, bemerkungen TEXT, gueltig INTEGER NOT NULL DEFAULT 1, zeit timestamp);
CREATE TABLE schueler_pruefungsvorbereitungbeurteilung_deaktivierung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, teilfahraufgabe_id INTEGER, zeit timestamp);
CREATE TABLE schueler_pruefungsvorbereitungbeurteilung_fahrtechnischerabschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischerabschluss_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_pruefungsvorbereitungbeurteilung_fahrtechnischevorbereitung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischevorbereitung_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_pruefungsvorbereitungbeurteilung_bewertung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, typ_id INTEGER, wertung_id INTEGER, zeit timestamp, teilfahraufgabe_id INTEGER);

-- gearbox test drive (class 18); no _bewertung table
CREATE TABLE schueler_testfahrtgetriebebeurteilung_lernstand (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, fahrstunde_id INTEGER, abgeschlossen INTEGER, zeit timestamp);
CREATE TABLE schueler_testfahrtgetriebebeurteilung_fehler (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, kompetenzbereich_id INTEGER, fehler_id INTEGER, anzahl INTEGER, zeit timestamp, fahraufgabe_id INTEGER, teilfahraufgabe_id INTEGER);
CREATE TABLE schueler_testfahrtgetriebebeurteilung_abschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, einschaetzung_id INTEGER, einschaetzung_schueler_id INTEGER, einschaetzung_lehrer_id INTEGER, loesungen TEXT, bemerkungen TEXT, gueltig INTEGER NOT NULL DEFAULT 1, zeit timestamp,
  datum date, zeitvon TEXT, zeitbis TEXT, igo INTEGER, ago INTEGER, bab INTEGER, unterschriftfahrlehrer TEXT, unterschriftschueler TEXT);
CREATE TABLE schueler_testfahrtgetriebebeurteilung_deaktivierung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, teilfahraufgabe_id INTEGER, zeit timestamp);
CREATE TABLE schueler_testfahrtgetriebebeurteilung_fahrtechnischerabschluss (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischerabschluss_id INTEGER, bewertung INTEGER, zeit timestamp);
CREATE TABLE schueler_testfahrtgetriebebeurteilung_fahrtechnischevorbereitung (id INTEGER PRIMARY KEY, schueler_id INTEGER NOT NULL, klasse_id INTEGER, lernstand_id INTEGER, fahrtechnischevorbereitung_id INTEGER, bewertung INTEGER, zeit timestamp);

-- =====================================================================
-- Content. Link rows: (<table>_id, klasse_id, sort); every class-5 link
-- is repeated for class 18 (B197 shows the B areas too).
-- =====================================================================

-- Basisausbildung
CREATE TABLE basisausbildungaufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE klasse_basisausbildungaufgaben (basisausbildungaufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE basisausbildungunteraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, aufgabe_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_basisausbildungunteraufgaben (basisausbildungunteraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL, readonly INTEGER NOT NULL DEFAULT 0);
CREATE TABLE basisausbildungbeurteilungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE klasse_basisausbildungbeurteilungen (basisausbildungbeurteilungen_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE basisausbildungfehler (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, kompetenzbereich_id INTEGER NOT NULL, typ_id INTEGER NOT NULL, kritisch INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_basisausbildungbeurteilung_fehler (fehler_id INTEGER NOT NULL, basisausbildungbeurteilung_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

INSERT INTO basisausbildungaufgaben VALUES (1, 'Vor der Fahrt');
INSERT INTO basisausbildungunteraufgaben (id, bezeichnung, aufgabe_id) VALUES (1, 'Sitz, Spiegel und Lenkrad einstellen', 1);
INSERT INTO basisausbildungbeurteilungen VALUES (1, 'Anfahren und Anhalten');
INSERT INTO basisausbildungfehler (id, bezeichnung, kompetenzbereich_id, typ_id) VALUES (1, 'Schulterblick beim Anfahren vergessen', 1, 4);
INSERT INTO klasse_basisausbildungaufgaben VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_basisausbildungunteraufgaben VALUES (1, 5, 1, 0), (1, 18, 1, 0);
INSERT INTO klasse_basisausbildungbeurteilungen VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_basisausbildungbeurteilung_fehler VALUES (1, 1, 5, 1), (1, 1, 18, 1);

-- Grundfahraufgaben
CREATE TABLE grundfahraufgabenbereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE klasse_grundfahraufgabenbereiche (grundfahraufgabenbereiche_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE grundfahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_grundfahraufgaben (grundfahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

INSERT INTO grundfahraufgabenbereiche VALUES (1, 'Einparken');
INSERT INTO grundfahraufgaben (id, bezeichnung, bereich_id) VALUES (1, 'Rückwärts in eine Parklücke einparken', 1);
INSERT INTO klasse_grundfahraufgabenbereiche VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_grundfahraufgaben VALUES (1, 5, 1), (1, 18, 1);

-- Fahraufgaben (documentation)
CREATE TABLE fahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE klasse_fahraufgaben (fahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE teilfahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, fahraufgabe_id INTEGER NOT NULL, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_teilfahraufgaben (teilfahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE teilfahraufgabenaufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, teilfahraufgabe_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_teilfahraufgabenaufgaben (teilfahraufgabenaufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

INSERT INTO fahraufgaben VALUES (1, 'Kreuzungen und Einmündungen');
INSERT INTO teilfahraufgaben (id, bezeichnung, fahraufgabe_id) VALUES (1, 'Vorfahrt beachten', 1);
INSERT INTO teilfahraufgabenaufgaben (id, bezeichnung, teilfahraufgabe_id) VALUES (1, 'Rechts vor links', 1);
INSERT INTO klasse_fahraufgaben VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_teilfahraufgaben VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_teilfahraufgabenaufgaben VALUES (1, 5, 1), (1, 18, 1);

-- Fahraufgaben (assessment)
CREATE TABLE fahraufgabenbeurteilung_fahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE klasse_fahraufgabenbeurteilung_fahraufgaben (fahraufgabenbeurteilung_fahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE fahraufgabenbeurteilung_teilfahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, fahraufgabe_id INTEGER NOT NULL, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_fahraufgabenbeurteilung_teilfahraufgaben (fahraufgabenbeurteilung_teilfahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE fahraufgabenfehler (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, kompetenzbereich_id INTEGER NOT NULL, typ_id INTEGER NOT NULL, kritisch INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_fahraufgabenbeurteilung_teilfahraufgabe_fehler (fehler_id INTEGER NOT NULL, teilfahraufgabe_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE fahraufgabenloesungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE fahraufgabenbeurteilung_teilfahraufgabe_loesungen (teilfahraufgabe_id INTEGER NOT NULL, loesung_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE klasse_fahraufgabenbeurteilung_teilfahraufgabe_loesungen (teilfahraufgabe_id INTEGER NOT NULL, loesung_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL);

INSERT INTO fahraufgabenbeurteilung_fahraufgaben VALUES (1, 'Kreuzungen und Einmündungen');
INSERT INTO fahraufgabenbeurteilung_teilfahraufgaben (id, bezeichnung, fahraufgabe_id) VALUES (1, 'Vorfahrt beachten', 1);
INSERT INTO fahraufgabenfehler (id, bezeichnung, kompetenzbereich_id, typ_id) VALUES (1, 'Querverkehr zu spät beobachtet', 1, 4);
INSERT INTO fahraufgabenloesungen VALUES (1, 'Geschwindigkeit rechtzeitig verringern');
INSERT INTO fahraufgabenbeurteilung_teilfahraufgabe_loesungen VALUES (1, 1, 1);
INSERT INTO klasse_fahraufgabenbeurteilung_fahraufgaben VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_fahraufgabenbeurteilung_teilfahraufgaben VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_fahraufgabenbeurteilung_teilfahraufgabe_fehler VALUES (1, 1, 5, 1), (1, 1, 18, 1);
INSERT INTO klasse_fahraufgabenbeurteilung_teilfahraufgabe_loesungen VALUES (1, 1, 5), (1, 1, 18);

-- Ausbildungsfahrten / Sonderfahrten (documentation); bereiche id = position (1 = Überland)
CREATE TABLE ausbildungsfahrtbereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE klasse_ausbildungsfahrtbereiche (ausbildungsfahrtbereiche_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrtenloesungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE ausbildungsfahrt_loesungen (ausbildungsfahrt_id INTEGER NOT NULL, loesung_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE klasse_ausbildungsfahrtenloesungen (ausbildungsfahrt_id INTEGER NOT NULL, loesung_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrten (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_ausbildungsfahrten (ausbildungsfahrten_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrtenteil (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, ausbildungsfahrt_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_ausbildungsfahrtenteil (ausbildungsfahrtenteil_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrtenunterteil (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, ausbildungsfahrtenteil_id INTEGER NOT NULL);
CREATE TABLE klasse_ausbildungsfahrtenunterteil (ausbildungsfahrtenunterteil_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

INSERT INTO ausbildungsfahrtbereiche VALUES (1, 'Überland');
INSERT INTO ausbildungsfahrtenloesungen VALUES (1, 'Vorausschauend fahren');
INSERT INTO ausbildungsfahrt_loesungen VALUES (1, 1, 1);
INSERT INTO ausbildungsfahrten (id, bezeichnung, bereich_id) VALUES (1, 'Fahren auf Landstraßen', 1);
INSERT INTO ausbildungsfahrtenteil (id, bezeichnung, ausbildungsfahrt_id) VALUES (1, 'Kurven', 1);
INSERT INTO ausbildungsfahrtenunterteil (id, bezeichnung, ausbildungsfahrtenteil_id) VALUES (1, 'Geschwindigkeit vor der Kurve anpassen', 1);
INSERT INTO klasse_ausbildungsfahrtbereiche VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_ausbildungsfahrtenloesungen VALUES (1, 1, 5), (1, 1, 18);
INSERT INTO klasse_ausbildungsfahrten VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_ausbildungsfahrtenteil VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_ausbildungsfahrtenunterteil VALUES (1, 5, 1), (1, 18, 1);

-- Ausbildungsfahrten (assessment)
CREATE TABLE ausbildungsfahrtbeurteilung_ausbildungsfahrten (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrten (ausbildungsfahrtbeurteilung_ausbildungsfahrten_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, ausbildungsfahrt_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil (ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, ausbildungsfahrtenteil_id INTEGER NOT NULL);
CREATE TABLE klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil (ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrtenfehler (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, kompetenzbereich_id INTEGER NOT NULL, typ_id INTEGER NOT NULL, kritisch INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil_fehler (fehler_id INTEGER NOT NULL, ausbildungsfahrtenteil_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

INSERT INTO ausbildungsfahrtbeurteilung_ausbildungsfahrten (id, bezeichnung, bereich_id) VALUES (1, 'Fahren auf Landstraßen', 1);
INSERT INTO ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil (id, bezeichnung, ausbildungsfahrt_id) VALUES (1, 'Kurven', 1);
INSERT INTO ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil (id, bezeichnung, ausbildungsfahrtenteil_id) VALUES (1, 'Geschwindigkeit vor der Kurve anpassen', 1);
INSERT INTO ausbildungsfahrtenfehler (id, bezeichnung, kompetenzbereich_id, typ_id) VALUES (1, 'Zu schnell in die Kurve gefahren', 3, 4);
INSERT INTO klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrten VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil_fehler VALUES (1, 1, 5, 1), (1, 1, 18, 1);

-- Prüfungsvorbereitung
CREATE TABLE pruefungsvorbereitungfahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE klasse_pruefungsvorbereitungfahraufgaben (pruefungsvorbereitungfahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE pruefungsvorbereitungteilfahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, fahraufgabe_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_pruefungsvorbereitungteilfahraufgaben (pruefungsvorbereitungteilfahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE pruefungsvorbereitungfehler (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, kompetenzbereich_id INTEGER NOT NULL, typ_id INTEGER NOT NULL, kritisch INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_pruefungsvorbereitungteilfahraufgabe_fehler (fehler_id INTEGER NOT NULL, teilfahraufgabe_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

INSERT INTO pruefungsvorbereitungfahraufgaben VALUES (1, 'Fahrstreifenwechsel');
INSERT INTO pruefungsvorbereitungteilfahraufgaben (id, bezeichnung, fahraufgabe_id) VALUES (1, 'Wechsel nach links', 1);
INSERT INTO pruefungsvorbereitungfehler (id, bezeichnung, kompetenzbereich_id, typ_id) VALUES (1, 'Fahrtrichtungsanzeiger nicht gesetzt', 4, 4);
INSERT INTO klasse_pruefungsvorbereitungfahraufgaben VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_pruefungsvorbereitungteilfahraufgaben VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_pruefungsvorbereitungteilfahraufgabe_fehler VALUES (1, 1, 5, 1), (1, 1, 18, 1);

-- Testfahrt Schaltgetriebe (class 18 only)
CREATE TABLE testfahrtgetriebefahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL);
CREATE TABLE klasse_testfahrtgetriebefahraufgaben (testfahrtgetriebefahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE testfahrtgetriebeteilfahraufgaben (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, fahraufgabe_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_testfahrtgetriebeteilfahraufgaben (testfahrtgetriebeteilfahraufgaben_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE testfahrtgetriebefehler (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, kompetenzbereich_id INTEGER NOT NULL, typ_id INTEGER NOT NULL, kritisch INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_testfahrtgetriebeteilfahraufgabe_fehler (fehler_id INTEGER NOT NULL, teilfahraufgabe_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

INSERT INTO testfahrtgetriebefahraufgaben VALUES (1, 'Anfahren und Schalten');
INSERT INTO testfahrtgetriebeteilfahraufgaben (id, bezeichnung, fahraufgabe_id) VALUES (1, 'Anfahren am Berg', 1);
INSERT INTO testfahrtgetriebefehler (id, bezeichnung, kompetenzbereich_id, typ_id) VALUES (1, 'Motor abgewürgt', 5, 4);
INSERT INTO klasse_testfahrtgetriebefahraufgaben VALUES (1, 18, 1);
INSERT INTO klasse_testfahrtgetriebeteilfahraufgaben VALUES (1, 18, 1);
INSERT INTO klasse_testfahrtgetriebeteilfahraufgabe_fehler VALUES (1, 1, 18, 1);

-- Fahrtechnische Vorbereitung / fahrtechnischer Abschluss, one family per prefix:
-- "" (documentation), fahraufgabenbeurteilung_, basisausbildungbeurteilung_,
-- ausbildungsfahrtbeurteilung_ (+ ausbildungsfahrtbereich_id), pruefungsvorbereitung_, testfahrtgetriebe_.
-- Area 11 is where custom preparations are attached.
CREATE TABLE fahrtechnischevorbereitung_bereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, parent_id INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_fahrtechnischevorbereitung_bereiche (fahrtechnischevorbereitung_bereiche_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE fahrtechnischevorbereitungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_fahrtechnischevorbereitungen (fahrtechnischevorbereitungen_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE fahrtechnischeabschluesse (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_fahrtechnischeabschluesse (fahrtechnischeabschluesse_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

CREATE TABLE fahraufgabenbeurteilung_fahrtechnischevorbereitung_bereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, parent_id INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_fahraufgabenbeurteilung_fahrtechnischevorbereitung_bereiche (fahraufgabenbeurteilung_fahrtechnischevorbereitung_bereiche_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE fahraufgabenbeurteilung_fahrtechnischevorbereitungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_fahraufgabenbeurteilung_fahrtechnischevorbereitungen (fahraufgabenbeurteilung_fahrtechnischevorbereitungen_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE fahraufgabenbeurteilung_fahrtechnischeabschluesse (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_fahraufgabenbeurteilung_fahrtechnischeabschluesse (fahraufgabenbeurteilung_fahrtechnischeabschluesse_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

CREATE TABLE basisausbildungbeurteilung_fahrtechnischevorbereitung_bereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, parent_id INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_basisausbildungbeurteilung_fahrtechnischevorbereitung_bereiche (basisausbildungbeurteilung_fahrtechnischevorbereitung_bereiche_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE basisausbildungbeurteilung_fahrtechnischevorbereitungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_basisausbildungbeurteilung_fahrtechnischevorbereitungen (basisausbildungbeurteilung_fahrtechnischevorbereitungen_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE basisausbildungbeurteilung_fahrtechnischeabschluesse (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_basisausbildungbeurteilung_fahrtechnischeabschluesse (basisausbildungbeurteilung_fahrtechnischeabschluesse_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

CREATE TABLE ausbildungsfahrtbeurteilung_fahrtechnischevorbereitung_bereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, parent_id INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1, ausbildungsfahrtbereich_id INTEGER NOT NULL);
CREATE TABLE klasse_ausbildungsfahrtbeurteilung_fahrtechnischevorbereitung_bereiche (ausbildungsfahrtbeurteilung_fahrtechnischevorbereitung_bereiche_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrtbeurteilung_fahrtechnischevorbereitungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_ausbildungsfahrtbeurteilung_fahrtechnischevorbereitungen (ausbildungsfahrtbeurteilung_fahrtechnischevorbereitungen_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE ausbildungsfahrtbeurteilung_fahrtechnischeabschluesse (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1, ausbildungsfahrtbereich_id INTEGER NOT NULL);
CREATE TABLE klasse_ausbildungsfahrtbeurteilung_fahrtechnischeabschluesse (ausbildungsfahrtbeurteilung_fahrtechnischeabschluesse_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

CREATE TABLE pruefungsvorbereitung_fahrtechnischevorbereitung_bereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, parent_id INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_pruefungsvorbereitung_fahrtechnischevorbereitung_bereiche (pruefungsvorbereitung_fahrtechnischevorbereitung_bereiche_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE pruefungsvorbereitung_fahrtechnischevorbereitungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_pruefungsvorbereitung_fahrtechnischevorbereitungen (pruefungsvorbereitung_fahrtechnischevorbereitungen_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE pruefungsvorbereitung_fahrtechnischeabschluesse (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_pruefungsvorbereitung_fahrtechnischeabschluesse (pruefungsvorbereitung_fahrtechnischeabschluesse_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

CREATE TABLE testfahrtgetriebe_fahrtechnischevorbereitung_bereiche (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, parent_id INTEGER NOT NULL DEFAULT 0, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_testfahrtgetriebe_fahrtechnischevorbereitung_bereiche (testfahrtgetriebe_fahrtechnischevorbereitung_bereiche_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE testfahrtgetriebe_fahrtechnischevorbereitungen (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, bereich_id INTEGER NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_testfahrtgetriebe_fahrtechnischevorbereitungen (testfahrtgetriebe_fahrtechnischevorbereitungen_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);
CREATE TABLE testfahrtgetriebe_fahrtechnischeabschluesse (id INTEGER PRIMARY KEY, bezeichnung TEXT NOT NULL, aktiviert INTEGER NOT NULL DEFAULT 1, standard INTEGER NOT NULL DEFAULT 1);
CREATE TABLE klasse_testfahrtgetriebe_fahrtechnischeabschluesse (testfahrtgetriebe_fahrtechnischeabschluesse_id INTEGER NOT NULL, klasse_id INTEGER NOT NULL, sort INTEGER NOT NULL);

INSERT INTO fahrtechnischevorbereitung_bereiche (id, bezeichnung) VALUES (11, 'Abfahrtkontrolle');
INSERT INTO fahrtechnischevorbereitungen (id, bezeichnung, bereich_id) VALUES (1, 'Reifen und Beleuchtung prüfen', 11);
INSERT INTO fahrtechnischeabschluesse (id, bezeichnung) VALUES (1, 'Fahrzeug abstellen und sichern');
INSERT INTO klasse_fahrtechnischevorbereitung_bereiche VALUES (11, 5, 1), (11, 18, 1);
INSERT INTO klasse_fahrtechnischevorbereitungen VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_fahrtechnischeabschluesse VALUES (1, 5, 1), (1, 18, 1);

INSERT INTO fahraufgabenbeurteilung_fahrtechnischevorbereitung_bereiche (id, bezeichnung) VALUES (11, 'Abfahrtkontrolle');
INSERT INTO fahraufgabenbeurteilung_fahrtechnischevorbereitungen (id, bezeichnung, bereich_id) VALUES (1, 'Reifen und Beleuchtung prüfen', 11);
INSERT INTO fahraufgabenbeurteilung_fahrtechnischeabschluesse (id, bezeichnung) VALUES (1, 'Fahrzeug abstellen und sichern');
INSERT INTO klasse_fahraufgabenbeurteilung_fahrtechnischevorbereitung_bereiche VALUES (11, 5, 1), (11, 18, 1);
INSERT INTO klasse_fahraufgabenbeurteilung_fahrtechnischevorbereitungen VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_fahraufgabenbeurteilung_fahrtechnischeabschluesse VALUES (1, 5, 1), (1, 18, 1);

INSERT INTO basisausbildungbeurteilung_fahrtechnischevorbereitung_bereiche (id, bezeichnung) VALUES (11, 'Abfahrtkontrolle');
INSERT INTO basisausbildungbeurteilung_fahrtechnischevorbereitungen (id, bezeichnung, bereich_id) VALUES (1, 'Reifen und Beleuchtung prüfen', 11);
INSERT INTO basisausbildungbeurteilung_fahrtechnischeabschluesse (id, bezeichnung) VALUES (1, 'Fahrzeug abstellen und sichern');
INSERT INTO klasse_basisausbildungbeurteilung_fahrtechnischevorbereitung_bereiche VALUES (11, 5, 1), (11, 18, 1);
INSERT INTO klasse_basisausbildungbeurteilung_fahrtechnischevorbereitungen VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_basisausbildungbeurteilung_fahrtechnischeabschluesse VALUES (1, 5, 1), (1, 18, 1);

INSERT INTO ausbildungsfahrtbeurteilung_fahrtechnischevorbereitung_bereiche (id, bezeichnung, ausbildungsfahrtbereich_id) VALUES (11, 'Abfahrtkontrolle', 1);
INSERT INTO ausbildungsfahrtbeurteilung_fahrtechnischevorbereitungen (id, bezeichnung, bereich_id) VALUES (1, 'Reifen und Beleuchtung prüfen', 11);
INSERT INTO ausbildungsfahrtbeurteilung_fahrtechnischeabschluesse (id, bezeichnung, ausbildungsfahrtbereich_id) VALUES (1, 'Fahrzeug abstellen und sichern', 1);
INSERT INTO klasse_ausbildungsfahrtbeurteilung_fahrtechnischevorbereitung_bereiche VALUES (11, 5, 1), (11, 18, 1);
INSERT INTO klasse_ausbildungsfahrtbeurteilung_fahrtechnischevorbereitungen VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_ausbildungsfahrtbeurteilung_fahrtechnischeabschluesse VALUES (1, 5, 1), (1, 18, 1);

INSERT INTO pruefungsvorbereitung_fahrtechnischevorbereitung_bereiche (id, bezeichnung) VALUES (11, 'Abfahrtkontrolle');
INSERT INTO pruefungsvorbereitung_fahrtechnischevorbereitungen (id, bezeichnung, bereich_id) VALUES (1, 'Reifen und Beleuchtung prüfen', 11);
INSERT INTO pruefungsvorbereitung_fahrtechnischeabschluesse (id, bezeichnung) VALUES (1, 'Fahrzeug abstellen und sichern');
INSERT INTO klasse_pruefungsvorbereitung_fahrtechnischevorbereitung_bereiche VALUES (11, 5, 1), (11, 18, 1);
INSERT INTO klasse_pruefungsvorbereitung_fahrtechnischevorbereitungen VALUES (1, 5, 1), (1, 18, 1);
INSERT INTO klasse_pruefungsvorbereitung_fahrtechnischeabschluesse VALUES (1, 5, 1), (1, 18, 1);

INSERT INTO testfahrtgetriebe_fahrtechnischevorbereitung_bereiche (id, bezeichnung) VALUES (11, 'Abfahrtkontrolle');
INSERT INTO testfahrtgetriebe_fahrtechnischevorbereitungen (id, bezeichnung, bereich_id) VALUES (1, 'Reifen und Beleuchtung prüfen', 11);
INSERT INTO testfahrtgetriebe_fahrtechnischeabschluesse (id, bezeichnung) VALUES (1, 'Fahrzeug abstellen und sichern');
INSERT INTO klasse_testfahrtgetriebe_fahrtechnischevorbereitung_bereiche VALUES (11, 18, 1);
INSERT INTO klasse_testfahrtgetriebe_fahrtechnischevorbereitungen VALUES (1, 18, 1);
INSERT INTO klasse_testfahrtgetriebe_fahrtechnischeabschluesse VALUES (1, 18, 1);

COMMIT;
