/*
 * Converts RTF markup to plain text by letting a temporary rich text control parse it.
 */
using System.Windows.Forms;

namespace ConvertRtfToPlainText
{
    public class ConvertRtf
    {
        public static string ConvertRtfData(string rtfData)
        {
            // The using block disposes the control after its text is read.
            using (RichTextBox richTextBox = new RichTextBox())
            {
                richTextBox.Rtf = rtfData;
                return richTextBox.Text;
            }
        }
    }
}
