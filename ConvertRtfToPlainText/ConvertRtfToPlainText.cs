using System.Windows.Forms;

namespace ConvertRtfToPlainText
{
    public class ConvertRtf
    {
        public static string ConvertRtfData(string rtfData)
        {
            using (RichTextBox obj = new RichTextBox())
            {
                string rtfString = rtfData;
                obj.Rtf = rtfString;
                return obj.Text;
            }
        }
    }
}
