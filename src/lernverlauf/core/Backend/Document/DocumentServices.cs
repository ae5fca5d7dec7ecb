/*
 * Turns request parameters into PDF reports by passing parsed ids to the document generators,
 * merges several PDFs into one, and prepares images for those documents with SkiaSharp. The
 * complete rating methods collect one PDF per rating and hand the list to MergePdfs. GetAsset
 * loads a resource, scales it by a factor chosen from its file name and keeps the PNG bytes in
 * AssetCache, so later calls for the same path skip decoding. GetCombinedStateImage builds state
 * icons by layering cached overlays onto a source image through CombineImage.
 */
using iTextSharp.text.pdf;
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace lernverlauf.core.Backend.Document
{
    /// <summary>
    /// Class to handle document services
    /// </summary>
    public class DocumentServices
    {
        /// <summary>
        /// Resizefactor for images
        /// </summary>
        private const float ResizeFactor = 0.38f;

        /// <summary>
        /// image offset x values
        /// </summary>
        private const int OverlayOffsetX = 7;

        /// <summary>
        /// image offset y values
        /// </summary>
        private const int OverlayOffsetY = 7;

        /// <summary>
        /// Resized images keyed by resource path. This static cache is shared by the requests,
        /// which run on several threads at once, so it is a concurrent dictionary; concurrent calls
        /// may still resize the same asset twice.
        /// </summary>
        public static ConcurrentDictionary<string, byte[]> AssetCache = new ConcurrentDictionary<string, byte[]>();

        public static byte[] GenerateDayReport(DecodedRequestData data)
        {
            // Both ids are read from the request parameters and converted to int; the day report
            // bytes are returned as the generator produced them.
            return ImprovedDayReportDocument.GenerateDocument(Convert.ToInt32(data.RequestParameter["candidateId"]), Convert.ToInt32(data.RequestParameter["sessionId"]));
        }

        public static byte[] GenerateOverview(DecodedRequestData data)
        {
            var output = ImprovedOverviewDocument.GenerateDocument(int.Parse(data.RequestParameter["candidateId"]), ContentDbServices.GetExaminationClassIdFromName(data.RequestParameter["examinationClass"]));
            // Caching happens whenever the "cacheoverview" setting has any non-empty value; the
            // value itself is not checked, so "false" enables it too.
            if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("cacheoverview")))
            {
                DocumentDbServices.CacheOverviewDocument(int.Parse(data.RequestParameter["candidateId"]), output);
            }
            return output;
        }

        public static byte[] GenerateShortOverview(DecodedRequestData data)
        {
            // Same generation as GenerateOverview, but the result is never cached.
            return ImprovedOverviewDocument.GenerateDocument(int.Parse(data.RequestParameter["candidateId"]), ContentDbServices.GetExaminationClassIdFromName(data.RequestParameter["examinationClass"]));
        }

        public static byte[] GenerateTestDriveTransmission(DecodedRequestData data)
        {
            return TestDriveDocument.GenerateDocument(Convert.ToInt32(data.RequestParameter["candidateId"]), Convert.ToInt32(data.RequestParameter["driveId"]));
        }

        public static byte[] GenerateEducationLevelRating(DecodedRequestData data)
        {
            // dataKey is passed on unchanged as a string; only candidateId and educationLevelId
            // are converted.
            return EducationLevelDocument.GenerateDocument(data.RequestParameter["dataKey"], Convert.ToInt32(data.RequestParameter["candidateId"]), Convert.ToInt32(data.RequestParameter["educationLevelId"]));
        }

        public static byte[] GenerateCompleteEducationLevelRating(int candidateId, int classId)
        {
            List<byte[]> pdfList = new List<byte[]>();
            // Ratings come grouped by a string key; each rating yields one PDF, in dictionary and
            // list order, and that order becomes the page order of the merged result.
            Dictionary<string, List<CandidateEducationLevelRating>> ratingList = PersistanceDbServices.LoadEducationLevelRatingHistory(candidateId, classId);
            foreach (KeyValuePair<string, List<CandidateEducationLevelRating>> ratingGroup in ratingList)
            {
                foreach (CandidateEducationLevelRating rating in ratingGroup.Value)
                {
                    // The "testfahrtgetriebe" group goes to TestDriveDocument with the rating id
                    // as drive id; every other key is passed to EducationLevelDocument as its data
                    // key.
                    if (ratingGroup.Key == "testfahrtgetriebe")
                    {
                        pdfList.Add(TestDriveDocument.GenerateDocument(candidateId, rating.Id));
                    }
                    else
                    {
                        byte[] pdf = EducationLevelDocument.GenerateDocument(ratingGroup.Key, candidateId, rating.Id);
                        // Empty education level PDFs are dropped before merging; test drive
                        // results are added without this length check.
                        if (pdf.Length != 0)
                        {
                            pdfList.Add(pdf);
                        }
                    }
                }
            }
            return MergePdfs(pdfList);
        }

        public static byte[] GenerateCompleteEducationLevelRating(int candidateId, int classId, EducationLevelRatingHistoryForCandidateClass educationLevelRatingHistoryForCandidateClass, List<EducationLevelDocumentData> educationLevelDocumentDatas, List<TestDriveDocumentData> testDriveDocumentDatas)
        {
            List<byte[]> pdfList = new List<byte[]>();
            // Any null input gives an empty result, since MergePdfs returns an empty array for an
            // empty list.
            if (educationLevelRatingHistoryForCandidateClass == null || educationLevelDocumentDatas == null || testDriveDocumentDatas == null)
            {
                return MergePdfs(pdfList);
            }

            Dictionary<string, List<CandidateEducationLevelRating>> ratingList = educationLevelRatingHistoryForCandidateClass.EducationLevelRatings;
            // The early return needs both ids to differ; if only one of candidateId or classId
            // matches, generation goes on.
            if ((educationLevelRatingHistoryForCandidateClass.CandidateId != candidateId) && (educationLevelRatingHistoryForCandidateClass.ClassId != classId))
            {
                return MergePdfs(pdfList);
            }

            // The rating dictionary only decides whether to generate; the PDFs come from the two
            // prepared lists, education level documents first, then test drives.
            if (ratingList == null || ratingList.Count == 0)
            {
                return MergePdfs(pdfList);
            }

            foreach (var item in educationLevelDocumentDatas)
            {
                pdfList.Add(EducationLevelDocument.GenerateDocument(item));
            }

            foreach (var item in testDriveDocumentDatas)
            {
                pdfList.Add(TestDriveDocument.GenerateDocument(item));
            }

            return MergePdfs(pdfList);
        }

        /// <summary>
        /// Merge a list of pdf content byte arrays into a single pdf
        /// </summary>
        /// <param name="documentContents">Pdf contents to merge</param>
        /// <returns>Merged pdf</returns>
        public static byte[] MergePdfs(List<byte[]> documentContents)
        {
            // With two or more PDFs, pages are copied into a new document; a single PDF is
            // returned as is and an empty list gives an empty array.
            if (documentContents.Count > 1)
            {
                MemoryStream ms = new MemoryStream();
                // Each reader, this first one too, is closed when the loop replaces it. The last
                // reader is closed after the loop.
                PdfReader reader = new PdfReader(documentContents[0]);
                iTextSharp.text.Document document = new iTextSharp.text.Document();
                // PdfSmartCopy reuses identical resources across the imported pages, which keeps
                // repeated logos and fonts from being stored once per source file.
                PdfWriter writer = new PdfSmartCopy(document, ms);
                document.Open();
                for (int i = 0; i < documentContents.Count; i++)
                {
                    reader.Close();
                    reader = new PdfReader(documentContents[i]);
                    // PdfReader pages are numbered from 1, so j runs from 1 to NumberOfPages
                    // inclusive; each source's pages keep their order.
                    for (int j = 1; j < reader.NumberOfPages + 1; j++)
                    {
                        ((PdfSmartCopy)writer).AddPage(writer.GetImportedPage(reader, j));
                    }
                    // FreeReader writes out what was imported from this reader, so the reader can
                    // be closed when the next iteration replaces it.
                    writer.FreeReader(reader);
                }

                reader.Close();
                // The PDF is only complete once writer and document are closed, so ms is read
                // after both.
                writer.Close();
                document.Close();
                return ms.ToArray();
            }
            else if (documentContents.Count == 1)
            {
                return documentContents[0];
            }

            return new byte[] { };
        }

        /// <summary>
        /// Draws source1 on a white canvas of its own size, then source2 at (offsetX, offsetY),
        /// clipped to that canvas; with source2 null only source1 is flattened on white.
        /// </summary>
        public static byte[] CombineImage(byte[] source1, byte[] source2, int offsetX = 0, int offsetY = 0)
        {
            System.IO.Stream stream1 = new System.IO.MemoryStream(source1);
            System.IO.Stream stream2 = source2 != null ? new System.IO.MemoryStream(source2) : null;

            using SKBitmap image1 = SKBitmap.Decode(stream1);
            using SKBitmap image2 = source2 != null ? SKBitmap.Decode(stream2) : null;

            System.IO.MemoryStream result = new System.IO.MemoryStream();
            SKImage image = null;

            using (var surface = SKSurface.Create(new SKImageInfo(image1.Width, image1.Height)))
            {
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(image1, SKRect.Create(0, 0, image1.Width, image1.Height));
                if (image2 != null)
                {
                    canvas.DrawBitmap(image2, SKRect.Create(offsetX, offsetY, image2.Width, image2.Height));
                }
                image = surface.Snapshot();
            }

            SKImageInfo imageInfoOrigin = new SKImageInfo((int)(image1.Width * 0.3), (int)(image1.Height * 0.3), SKColorType.Bgra8888);
            using SKImage imageResult = SKImage.Create(imageInfoOrigin);
            image.ScalePixels(imageResult.PeekPixels(), new SKSamplingOptions(SKFilterMode.Nearest));

            SKData d = null;
            using (image)
            using (var wstream = new SKManagedWStream(result))
            {
                // The full-size snapshot is encoded as JPEG at quality 60, so the result has no
                // transparency and each nested call re-encodes the image.
                d = image.Encode(SKEncodedImageFormat.Jpeg, 60);
            }

            using (d)
            {
                return d.ToArray();
            }
        }

        /// <summary>
        /// Draws the text stroked in black at size 18, centred horizontally, with its baseline at
        /// height / 1.4; for a 100 x 140 image that is x = 50, y = 100. Null text is drawn as an
        /// empty string.
        /// </summary>
        public static byte[] WriteTextOnImage(byte[] source, string text)
        {
            System.IO.Stream stream1 = new System.IO.MemoryStream(source);

            SKBitmap image1 = SKBitmap.Decode(stream1);

            System.IO.MemoryStream result = new System.IO.MemoryStream();
            SKImage image = null;

            using (var surface = SKSurface.Create(new SKImageInfo(image1.Width, image1.Height)))
            {
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(image1, SKRect.Create(0, 0, image1.Width, image1.Height));
                using (SKPaint paint = new SKPaint())
                using (SKFont font = new SKFont(SKTypeface.Default, 18.0f))
                {
                    paint.IsAntialias = true;
                    paint.Color = new SKColor(0, 0, 0);
                    paint.IsStroke = true;
                    paint.StrokeWidth = 1.5f;
                    canvas.DrawText(text ?? "", image1.Width / 2f, image1.Height / 1.4f, SKTextAlign.Center, font, paint);
                }
                image = surface.Snapshot();
            }

            SKData d = null;
            using (var wstream = new SKManagedWStream(result))
            {
                // The result is PNG, unlike CombineImage, which returns JPEG.
                d = image.Encode(SKEncodedImageFormat.Png, 1);
            }

            return d.ToArray();
        }

        public static byte[] GetAsset(string path)
        {
            // Default scale is 0.38; rating and hint icons use 0.33; calendar images keep full
            // size. A 200 x 100 icon at 0.38 becomes 76 x 38, since the casts truncate.
            float factor = ResizeFactor;
            // image reduction
            if (path.Contains("wertung_1.png") || path.Contains("wertung_2.png") || path.Contains("wertung_3.png") || path.Contains("wertung_4.png") || path.Contains("positivleistung.png") || path.Contains("warnung.png"))
            {
                factor = 0.33f;
            }

            if (path.Contains("kalender.png") || path.Contains("kalender_spacer.png"))
            {
                factor = 1f;
            }

            // The cache key is the path alone, and the factor is fixed by the path, so a cached
            // entry always matches the factor a new call would use.
            if (!DocumentServices.AssetCache.ContainsKey(path))
            {
                byte[] asset = WebserviceHost.Instance.RessourceLoader.ReadRessource(path);
                Stream icon = new MemoryStream(asset);
                SKBitmap bitmap = SKBitmap.Decode(icon);

                // If resizing or encoding fails, nothing is cached, and the error goes on to the
                // caller.
                try
                {
                    int scaledWidth = (int)(bitmap.Width * factor);
                    int scaledHeight = (int)(bitmap.Height * factor);
                    SKImage image = null;
                    using (var surface = SKSurface.Create(new SKImageInfo(scaledWidth, scaledHeight)))
                    {
                        // Drawing into the destination rectangle scales the whole bitmap to the
                        // reduced size in one step.
                        surface.Canvas.DrawBitmap(bitmap, new SKRectI(0, 0, scaledWidth, scaledHeight));
                        surface.Canvas.Flush();
                        image = surface.Snapshot();
                    }

                    SKData d = null;
                    using (MemoryStream m = new MemoryStream())
                    {
                        using (var wstream = new SKManagedWStream(m))
                        {
                            // PNG keeps the icon's transparency, which matters for overlays that
                            // CombineImage draws over other images.
                            d = image.Encode(SKEncodedImageFormat.Png, 100);
                        }
                    }

                    byte[] encoded = d.ToArray();
                    DocumentServices.AssetCache[path] = encoded;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    bitmap.Dispose();
                    icon.Dispose();
                }
            }

            return DocumentServices.AssetCache[path];
        }

        /// <summary>
        /// Unrated and unfinished states get the progress overlay only when documentationCount is
        /// above zero, otherwise the source is just re-encoded; finished states get the finished
        /// overlay whatever the rating; rated but unfinished states get the progress overlay, then
        /// a rating overlay.
        /// </summary>
        public static byte[] GetCombinedStateImage(byte[] source, int rating, bool finished, int documentationCount)
        {
            byte[] stateImage;
            if (rating == 0 && !finished)
            {
                stateImage = documentationCount > 0 ? DocumentServices.CombineImage(source, DocumentServices.GetAsset("Frontend/pics/buttons/progress_overlay.png"), 0, 0) : DocumentServices.CombineImage(source, null, 0, 0);
            }
            else
            {
                if (finished)
                {
                    stateImage = DocumentServices.CombineImage(source, DocumentServices.GetAsset("Frontend/pics/buttons/finished_overlay.png"), 0, 0);
                }
                else
                {
                    // The rating picks the overlay file, e.g. rating 2 loads
                    // "wertung_2_overlay_pdf.png", drawn 7 pixels right and down from the top left
                    // corner of the already combined image.
                    stateImage = DocumentServices.CombineImage(DocumentServices.CombineImage(source, DocumentServices.GetAsset("Frontend/pics/buttons/progress_overlay.png"), 0, 0), DocumentServices.GetAsset("Frontend/pics/buttons/wertung_" + rating.ToString() + "_overlay_pdf.png"), OverlayOffsetX, OverlayOffsetY);
                }
            }

            return stateImage;
        }
    }
}
