/*
 * Stores a byte document per row of the schueler table as Base64 text in the uebersichtdokument
 * column, keyed by id, and reads it back as that same Base64 string without decoding it. Both
 * public methods get their connection from DatabaseServices and bind values through AddParameter.
 */
using System;
using System.Data.Common;

namespace lernverlauf.core.Backend.Database
{
    class DocumentDbServices
    {
        public static void CacheOverviewDocument(int candidateId, byte[] documentContent)
        {
            DbConnection connection = DatabaseServices.GetDbConnection();
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = "update schueler set uebersichtdokument = @document where id = @id";
            // Base64 turns the bytes into text for the column; for example, the bytes 1, 2, 3
            // become "AQID".
            AddParameter(cmd, "@document", Convert.ToBase64String(documentContent));
            AddParameter(cmd, "@id", candidateId);
            // An id with no matching row updates nothing and raises no error.
            cmd.ExecuteNonQuery();
        }

        public static string GetCachedOverviewDocument(int candidateId)
        {
            string result = null;

            DbConnection connection = DatabaseServices.GetDbConnection();
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = "select * from schueler where id = @id";
            AddParameter(cmd, "@id", candidateId);
            DbDataReader reader = cmd.ExecuteReader();
            // Only the first matching row is read; if no row matches, null is returned.
            if (reader.Read())
            {
                // Convert.ToString returns an empty string when the column holds DBNull, so a row
                // with no stored document gives "" rather than null.
                result = Convert.ToString(reader["uebersichtdokument"]);
            }

            reader.Close();

            return result;
        }

        private static void AddParameter(DbCommand cmd, string name, object value)
        {
            DbParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            cmd.Parameters.Add(parameter);
        }

    }
}
