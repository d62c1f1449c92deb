/*
 * Holds seven localized strings from the generated Resources class under ordinal names. Each is
 * read once when this class is first initialized and keeps that value afterward.
 */
using cymeRo.Properties;
using System.Windows.Controls;

namespace Views
{
    internal static class ResourceStrings
    {
        public static readonly string FirstKey = Resources.GeneralColor_1;
        public static readonly string SecondKey = Resources.GeneralColorDark_1;
        public static readonly string ThirdKey = Resources.RichTextBtnPanelRocord_Text;
        public static readonly string FourthKey = Resources.RichTextRecRecord_Text;
        public static readonly string FifthKey = Resources.RichTextBtnPanelPlay_Text;
        public static readonly string SixthKey = Resources.RichTextRecPlay_Text;
        public static readonly string SeventhKey = Resources.RichTextBtnPanelLoadRecordStream_Text;
    }
}
