using protokoll.backend.Backend.Webservice;

namespace lernverlauf.core.Backend.Document
{
    using iTextSharp.text.pdf;
    using iTextSharp.text;
    using System;
    using lernverlauf.core.Backend.Util;

    /// <summary>
    /// Class to handle global page events
    /// </summary>
    class DocumentPageEvents : PdfPageEventHelper
	{
        /// <summary>
        /// Instance of the pdf direct content
        /// </summary>
        private PdfContentByte cb;

        /// <summary>
        /// Reference template for page number setting
        /// </summary>
        private PdfTemplate headerTemplate;

        /// <summary>
        /// Reference template for page number setting
        /// </summary>
        private PdfTemplate footerTemplate;

        /// <summary>
        /// Candidate name for header
        /// </summary>
        public string CandidateName { get; set; }

        /// <summary>
        /// Event for document initialization
        /// </summary>
        /// <param name="writer">instance of the pdf writer</param>
        /// <param name="document">instance of the pdf document</param>
        public override void OnOpenDocument(PdfWriter writer, Document document)
		{
			// Any exception here is swallowed, leaving the font and templates null, so the later
			// page events would then fail on them.
			try
            {
                bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                cb = writer.DirectContent;
                // The templates are placeholders drawn on every page and filled only when the
                // document closes, once the total page count is known.
                headerTemplate = cb.CreateTemplate(100, 100);
                footerTemplate = cb.CreateTemplate(50, 50);
            }
			catch (System.Exception)
			{				
			}			
		}

        /// <summary>
        /// Event for document finalization
        /// </summary>
        /// <param name="writer">instance of the pdf writer</param>
        /// <param name="document">instance of the pdf document</param>
        public override void OnCloseDocument(PdfWriter writer, Document document)
		{
			// At close, PageNumber is already one past the last page, so PageNumber - 1 gives the
			// total. Example: after 3 pages it reads 4 and the total is 3.
			base.OnCloseDocument(writer, document);

            // The header template is filled here but is never placed on a page in this class. Only
            // the footer template is drawn.
            headerTemplate.BeginText();
            headerTemplate.SetFontAndSize(bf, 10);
            headerTemplate.SetTextMatrix(0, 0);
            headerTemplate.ShowText((writer.PageNumber - 1).ToString());
            headerTemplate.EndText();

            footerTemplate.BeginText();
            footerTemplate.SetFontAndSize(bf, 10);
            footerTemplate.SetTextMatrix(0, 0);
            footerTemplate.ShowText((writer.PageNumber - 1).ToString());
            footerTemplate.EndText();
        }

        /// <summary>
        /// Event for page creation
        /// </summary>
        /// <param name="writer">instance of the pdf writer</param>
        /// <param name="document">instance of the pdf document</param>
        public override void OnEndPage(PdfWriter writer, Document document)
		{
			base.OnEndPage(writer, document);
	
			iTextSharp.text.Font baseFontTextColor = new iTextSharp.text.Font(bf, 12, iTextSharp.text.Font.BOLD, contentColor);
			// Produces "Seite N von " at 100 points from the right edge and 30 from the bottom.
			// The total is appended afterwards through the footer template.
			string text = "Seite " + writer.PageNumber + " von ";
			cb.BeginText();
			cb.SetFontAndSize(bf, 10);
			cb.SetTextMatrix(document.PageSize.GetRight(100), document.PageSize.GetBottom(30));
			cb.ShowText(text);
			cb.EndText();
			float len = bf.GetWidthPoint(text, 10);			
			// The template is placed right after the measured text width, so the total follows the
			// label directly. Example: a width of 55 puts it at right-100+55.
			cb.AddTemplate(footerTemplate, document.PageSize.GetRight(100) + len, document.PageSize.GetBottom(30));
			
			// The logo is read from resources again for every page.
			iTextSharp.text.Image logo = iTextSharp.text.Image.GetInstance(WebserviceHost.Instance.RessourceLoader.ReadRessource("Frontend/pics/elbeicon.png"));
            logo.Alignment = Element.ALIGN_RIGHT;
            iTextSharp.text.pdf.PdfPTable table = new iTextSharp.text.pdf.PdfPTable(2);
            table.SpacingBefore = 1f;
            table.SetWidths(new int[] { 90, 10 });
            table.WidthPercentage = 100;
            table.DefaultCell.Border = 0;
            table.DefaultCell.BorderWidth = 0;
            // The candidate name is left out on page 1 and when it is empty. The first cell takes
            // 90% of the width, the logo 10%.
            table.AddCell(string.IsNullOrEmpty(CandidateName) || writer.PageNumber == 1 ? new Paragraph("") : new Paragraph(CandidateName, baseFontTextColor));
            table.AddCell(new iTextSharp.text.pdf.PdfPCell(logo, true) { BorderWidth = 0, Border = 0 });
            table.TotalWidth = document.PageSize.Width - 40f;
            // The header table is written at absolute positions: 20 points from the left, top at
            // page height minus 10, width page width minus 40.
            table.WriteSelectedRows(0, -1, 20, document.PageSize.Height - 10, writer.DirectContent);

            // A one-cell table with a fixed 1-point height and a colored background draws a
            // separator line 40 points below the top edge.
            iTextSharp.text.pdf.PdfPTable lineTable = new iTextSharp.text.pdf.PdfPTable(1);
            lineTable.SpacingBefore = 1f;
            lineTable.WidthPercentage = 100;
            lineTable.DefaultCell.BackgroundColor = contentColor;
            lineTable.DefaultCell.FixedHeight = 1f;
            lineTable.DefaultCell.Border = 0;
            lineTable.DefaultCell.BorderWidth = 0;
            lineTable.AddCell("");
            lineTable.TotalWidth = document.PageSize.Width - 40f;
            lineTable.WriteSelectedRows(0, -1, 20, document.PageSize.Height - 40f, writer.DirectContent);
        }

        /// <summary>
        /// Basefont selection
        /// </summary>
        private BaseFont bf = null;

        /// <summary>
        /// OBVOVIK content color
        /// </summary>
        private iTextSharp.text.BaseColor contentColor = new iTextSharp.text.BaseColor(87, 98, 142);
    }
}
