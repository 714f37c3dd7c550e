// OTSubset, the replacement for LibFont: table edits, WOFF metadata and private data, and the CSS file.
using System;

namespace MTILibFont
{
    public partial class OTSubset
    {
        public LF_ERROR removeHints(IntPtr font) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR obfuscateFont(IntPtr font) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR valignFont(IntPtr font) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR setEmbedding(IntPtr font, UInt16 value) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR setSelection(IntPtr font, UInt16 value) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR setWeightClass(IntPtr font, UInt16 value) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR setMacStyle(IntPtr font, UInt16 value) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR setMetaData(IntPtr font, string path) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR setPrivateData(IntPtr font, string path) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR clearMetaData(IntPtr font) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR clearPrivateData(IntPtr font) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR writeMetaDataFile(IntPtr font, string path) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR writePrivateDataFile(IntPtr font, string path) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
        public LF_ERROR writeCSSFile(IntPtr font, string fontBase, LF_FONT_TYPE[] formats, string svgID, string cssPath) { return LF_ERROR.LF_ERROR_UNSUPPORTED; }
    }
}
