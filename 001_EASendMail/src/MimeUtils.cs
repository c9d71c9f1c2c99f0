/*
 * Static MIME helpers for composing and parsing mail: RFC 2047 encoded-word decoding and header
 * encoding, base64 and quoted-printable coding, uuencode decoding, text wrapping, and header and
 * parameter lookup over ByteCursor views. It also builds message ids and boundaries, maps file
 * extensions to content types, maps code pages to charset names, and performs licence and
 * evaluation checks. Many coders use a two-pass protocol: called with a null output array they
 * only return the needed length, and the caller allocates that many bytes and calls again. The
 * only shared state is the static tables and the mutable public LineLength, NewLine and
 * FoldingSeparator fields, which every caller in the process sees.
 */
namespace EASendMail {
using System;
using System.Reflection;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>
/// Holds only static members, so it is never instantiated; the static fields below are initialised
/// in textual order when the type is first used.
/// </summary>
internal sealed class MimeUtils {

#region Member Variables

    /// <summary>
    /// Maximum encoded line length used when EncodeHeader builds Q-encoded header words; 76 is the
    /// MIME line limit. Changing it affects every caller in the process.
    /// </summary>
    public static int LineLength = 76;
    public static string NewLine = "\r\n";
    /// <summary>
    /// CRLF followed by a tab. In a header, a line that starts with whitespace continues the
    /// previous line, so EncodeHeader uses this sequence to fold long encoded values.
    /// </summary>
    public static string FoldingSeparator = "\r\n\t";
    /// <summary>
    /// Sixty-four ASCII characters, one byte each, so index n is the base64 digit for the 6-bit
    /// value n. EncodeBase64Triple indexes this array with values masked to 0x3F.
    /// </summary>
    static byte[] Base64Alphabet = Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
    /// <summary>
    /// Decoded from its base64 literal once, during type initialisation, through
    /// DecodeBase64String.
    /// </summary>
    static string ProductId = DecodeBase64String("ezdFOUY2QjMyLTExMjAtNGQ1OC1BM0ExLUJEN0I4NjU0RUI3QX0=");
    /// <summary>
    /// Salt interleaved into the first 21 characters of a type-B key before hashing in
    /// ValidateKeyB; ValidateKey selects it when the key's fourth character is 'B'.
    /// </summary>
    static string KeyBSalt = DecodeBase64String("CUExNTk0RDUtODlENy00MkUzLUJFRjYtQkUxQzMyNDdFNzgwQQkzMAkwOQlCREE5RDQ2OC04RjAwLTQ0NkItQjkwNi0" +
        "3MDVBNUFERkM1NjgJQXV0b01haWwgRm9yIE91dGxvb2s=");
    /// <summary>
    /// Salt used the same way for type-C keys, which ValidateKeyC checks.
    /// </summary>
    static string KeyCSalt = DecodeBase64String("UExBQ0VIT0xERVI=");
    /// <summary>
    /// Rows of {charset name, code page as decimal text}. GetCharsetByCodePage scans from the top
    /// and stops at the first matching code page, so row order decides duplicates. For example, 949
    /// yields "ks_c_5601" because that row precedes "ks_c_5601-1987", and 51949 always yields the
    /// first "euc-kr" row.
    /// </summary>
    static string[,] CharsetTable = {
            {"DIN_66003","20106"},
            {"NS_4551-1","20108"},
            {"SEN_850200_B","20107"},
			{"_autodetect","50932"} ,
			{"_autodetect_kr","50949"} ,
			{"big5","950"} ,
			{"csISO2022JP","50221"} ,
			{"euc-kr","51949"} ,
			{"gb2312","936"} ,
			{"hz-gb-2312","52936"} ,
			{"ibm852","852"} ,
			{"ibm866","866"} ,
			{"irv","20105"} ,
			{"iso-2022-jp","50222"} ,
			{"iso-2022-jp","50220"} ,
			{"iso-2022-kr","50225"} ,
			{"euc-kr","51949"} ,
			{"iso-8859-1","28591"} ,
			{"iso-8859-2","28592"} ,
			{"iso-8859-3","28593"} ,
			{"iso-8859-4","28594"} ,
			{"iso-8859-5","28595"} ,
			{"iso-8859-6","28596"} ,
			{"iso-8859-7","28597"} ,
			{"iso-8859-8","28598"} ,
			{"iso-8859-9","28599"} ,
			{"iso-8859-15","28605"} ,
			{"koi8-r","20866"} ,
			{"ks_c_5601","949"} ,
			{"ks_c_5601-1987","949"} ,
			{"shift-jis","932"} ,
			{"unicode","1200"} ,
			{"unicodeFEFF","1201"} ,
			{"utf-7","65000"} ,
			{"utf-8","65001"} ,
			{"windows-1250","1250"} , 
			{"windows-1251","1251"} , 
			{"windows-1252","1252"} , 
			{"windows-1253","1253"} , 
			{"windows-1254","1254"} , 
			{"windows-1255","1255"} , 
			{"windows-1256","1256"} , 
			{"windows-1257","1257"} , 
			{"windows-1258","1258"} , 
			{"windows-874","874"} , 
			{"GB18030","54936"} , 
			{"hz-gb-2312","52936"} , 
			{"x-euc","51932"} 
       };

    /// <summary>
    /// Rows of {extension including the leading dot, MIME type}. GetContentType compares the
    /// extension case-insensitively and uses the first match, and only when the registry gives no
    /// "Content Type" value.
    /// </summary>
    static string[,] ContentTypeTable = {
            {".323","text/h323"},
			{".3g2","video/3gpp2"},
			{".3gp2","video/3gpp2"},
			{".3gp","video/3gpp"},
			{".3gpp","video/3gpp"},
			{".aaf","application/octet-stream"},
			{".aac","audio/aac"},
			{".aca","application/octet-stream"},
			{".accdb","application/msaccess"},
			{".accde","application/msaccess"},
			{".accdt","application/msaccess"},
			{".acx","application/internet-property-stream"},
			{".adt","audio/vnd.dlna.adts"},
			{".adts","audio/vnd.dlna.adts"},
			{".afm","application/octet-stream"},
			{".ai","application/postscript"},
			{".aif","audio/x-aiff"},
			{".aifc","audio/aiff"},
			{".aiff","audio/aiff"},
			{".application","application/x-ms-application"},
			{".art","image/x-jg"},
			{".asd","application/octet-stream"},
			{".asf","video/x-ms-asf"},
			{".asi","application/octet-stream"},
			{".asm","text/plain"},
			{".asr","video/x-ms-asf"},
			{".asx","video/x-ms-asf"},
			{".atom","application/atom+xml"},
			{".au","audio/basic"},
			{".avi","video/avi"},
			{".axs","application/olescript"},
			{".bas","text/plain"},
			{".bcpio","application/x-bcpio"},
			{".bin","application/octet-stream"},
			{".bmp","image/bmp"} ,
			{".c","text/plain"} ,
			{".cab","application/vnd.ms-cab-compressed"} ,
			{".calx","application/vnd.ms-office.calx"} ,
			{".cat","application/vnd.ms-pki.seccat"} ,
			{".cdf","application/x-cdf"} ,
			{".chm","application/octet-stream"} ,
			{".class","application/x-java-applet"} ,
			{".clp","application/x-msclip"} ,
			{".cmx","image/x-cmx"} ,
			{".cnf","text/plain"} ,
			{".cod","image/cis-cod"} ,
			{".cpio","application/x-cpio"} ,
			{".cpp","text/plain"} ,
			{".crd","application/x-mscardfile"} ,
			{".crl","application/pkix-crl"} ,
			{".crt","application/x-x509-ca-cert"} ,
			{".csh","application/x-csh"} ,
			{".css","text/css"} ,
			{".csv","application/octet-stream"} ,
			{".cur","application/octet-stream"} ,
			{".dcr","application/x-director"} ,
			{".deploy","application/octet-stream"} ,
			{".der","application/x-x509-ca-cert"} ,
			{".dib","image/bmp"} ,
			{".dir","application/x-director"} ,
			{".disco","text/xml"} ,
			{".dll","application/x-msdownload"} ,
			{".dll.config","text/xml"} ,
			{".dlm","text/dlm"} ,
			{".doc","application/msword"} ,
			{".docm","application/vnd.ms-word.document.macroEnabled.12"} ,
			{".docx","application/vnd.openxmlformats-officedocument.wordprocessingml.document"} ,
			{".dot","application/msword"} ,
			{".dotm","application/vnd.ms-word.template.macroEnabled.12"} ,
			{".dotx","application/vnd.openxmlformats-officedocument.wordprocessingml.template"} ,
			{".dsp","application/octet-stream"} ,
			{".dtd","text/xml"} ,
			{".dvi","application/x-dvi"} ,
			{".dvr-ms","video/x-ms-dvr"} ,
			{".dwf","drawing/x-dwf"} ,
			{".dwp","application/octet-stream"} ,
			{".dxr","application/x-director"} ,
			{".eml","message/rfc822"} ,
			{".emz","application/octet-stream"} ,
			{".eot","application/vnd.ms-fontobject"} ,
			{".eps","application/postscript"} ,
			{".etx","text/x-setext"} ,
			{".evy","application/envoy"} ,
			{".exe","application/octet-stream"} ,
			{".exe.config","text/xml"} ,
			{".fdf","application/vnd.fdf"} ,
			{".fif","application/fractals"} ,
			{".fla","application/octet-stream"} ,
			{".flr","x-world/x-vrml"} ,
			{".flv","video/x-flv"} ,
			{".gif","image/gif"} ,
			{".gtar","application/x-gtar"} ,
			{".gz","application/x-gzip"} ,
			{".h","text/plain"} ,
			{".hdf","application/x-hdf"} ,
			{".hdml","text/x-hdml"} ,
			{".hhc","application/x-oleobject"} ,
			{".hhk","application/octet-stream"} ,
			{".hhp","application/octet-stream"} ,
			{".hlp","application/winhlp"} ,
			{".hqx","application/mac-binhex40"} ,
			{".hta","application/hta"} ,
			{".htc","text/x-component"} ,
			{".htm","text/html"} ,
			{".html","text/html"} ,
			{".htt","text/webviewhtml"} ,
			{".hxt","text/html"} ,
			{".ico","image/x-icon"} ,
			{".ics","text/calendar"} ,
			{".ief","image/ief"} ,
			{".iii","application/x-iphone"} ,
			{".inf","application/octet-stream"} ,
			{".ins","application/x-internet-signup"} ,
			{".isp","application/x-internet-signup"} ,
			{".IVF","video/x-ivf"} ,
			{".jar","application/java-archive"} ,
			{".java","application/octet-stream"} ,
			{".jck","application/liquidmotion"} ,
			{".jcz","application/liquidmotion"} ,
			{".jfif","image/pjpeg"} ,
			{".jpb","application/octet-stream"} ,
			{".jpe","image/jpeg"} ,
			{".jpeg","image/jpeg"} ,
			{".jpg","image/jpeg"} ,
			{".js","application/javascript"} ,
			{".jsx","text/jscript"} ,
			{".latex","application/x-latex"} ,
			{".lit","application/x-ms-reader"} ,
			{".lpk","application/octet-stream"} ,
			{".lsf","video/x-la-asf"} ,
			{".lsx","video/x-la-asf"} ,
			{".lzh","application/octet-stream"} ,
			{".m13","application/x-msmediaview"} ,
			{".m14","application/x-msmediaview"} ,
			{".m1v","video/mpeg"} ,
			{".m2ts","video/vnd.dlna.mpeg-tts"} ,
			{".m3u","audio/x-mpegurl"} ,
			{".m4a","audio/mp4"} ,
			{".m4v","video/mp4"} ,
			{".man","application/x-troff-man"} ,
			{".manifest","application/x-ms-manifest"} ,
			{".map","text/plain"} ,
			{".mdb","application/x-msaccess"} ,
			{".mdp","application/octet-stream"} ,
			{".me","application/x-troff-me"} ,
			{".mht","message/rfc822"} ,
			{".mhtml","message/rfc822"} ,
			{".mid","audio/mid"} ,
			{".midi","audio/mid"} ,
			{".mix","application/octet-stream"} ,
			{".mmf","application/x-smaf"} ,
			{".mno","text/xml"} ,
			{".mny","application/x-msmoney"} ,
			{".mov","video/quicktime"} ,
			{".movie","video/x-sgi-movie"} ,
			{".mp2","video/mpeg"} ,
			{".mp3","audio/mpeg"} ,
			{".mp4","video/mp4"} ,
			{".mp4v","video/mp4"} ,
			{".mpa","video/mpeg"} ,
			{".mpe","video/mpeg"} ,
			{".mpeg","video/mpeg"} ,
			{".mpg","video/mpeg"} ,
			{".mpp","application/vnd.ms-project"} ,
			{".mpv2","video/mpeg"} ,
			{".ms","application/x-troff-ms"} ,
			{".msi","application/octet-stream"} ,
			{".mso","application/octet-stream"} ,
			{".mvb","application/x-msmediaview"} ,
			{".mvc","application/x-miva-compiled"} ,
			{".nc","application/x-netcdf"} ,
			{".nsc","video/x-ms-asf"} ,
			{".nws","message/rfc822"} ,
			{".ocx","application/octet-stream"} ,
			{".oda","application/oda"} ,
			{".odc","text/x-ms-odc"} ,
			{".ods","application/oleobject"} ,
			{".oga","audio/ogg"} ,
			{".ogg","video/ogg"} ,
			{".ogv","video/ogg"} ,
			{".one","application/onenote"} ,
			{".onea","application/onenote"} ,
			{".onetoc","application/onenote"} ,
			{".onetoc2","application/onenote"} ,
			{".onetmp","application/onenote"} ,
			{".onepkg","application/onenote"} ,
			{".osdx","application/opensearchdescription+xml"} ,
			{".otf","font/otf"} ,
			{".p10","application/pkcs10"} ,
			{".p12","application/x-pkcs12"} ,
			{".p7b","application/x-pkcs7-certificates"} ,
			{".p7c","application/pkcs7-mime"} ,
			{".p7m","application/pkcs7-mime"} ,
			{".p7r","application/x-pkcs7-certreqresp"} ,
			{".p7s","application/pkcs7-signature"} ,
			{".pbm","image/x-portable-bitmap"} ,
			{".pcx","application/octet-stream"} ,
			{".pcz","application/octet-stream"} ,
			{".pdf","application/pdf"} ,
			{".pfb","application/octet-stream"} ,
			{".pfm","application/octet-stream"} ,
			{".pfx","application/x-pkcs12"} ,
			{".pgm","image/x-portable-graymap"} ,
			{".pko","application/vnd.ms-pki.pko"} ,
			{".pma","application/x-perfmon"} ,
			{".pmc","application/x-perfmon"} ,
			{".pml","application/x-perfmon"} ,
			{".pmr","application/x-perfmon"} ,
			{".pmw","application/x-perfmon"} ,
			{".png","image/png"} ,
			{".pnm","image/x-portable-anymap"} ,
			{".pnz","image/png"} ,
			{".pot","application/vnd.ms-powerpoint"} ,
			{".potm","application/vnd.ms-powerpoint.template.macroEnabled.12"} ,
			{".potx","application/vnd.openxmlformats-officedocument.presentationml.template"} ,
			{".ppam","application/vnd.ms-powerpoint.addin.macroEnabled.12"} ,
			{".ppm","image/x-portable-pixmap"} ,
			{".pps","application/vnd.ms-powerpoint"} ,
			{".ppsm","application/vnd.ms-powerpoint.slideshow.macroEnabled.12"} ,
			{".ppsx","application/vnd.openxmlformats-officedocument.presentationml.slideshow"} ,
			{".ppt","application/vnd.ms-powerpoint"} ,
			{".pptm","application/vnd.ms-powerpoint.presentation.macroEnabled.12"} ,
			{".pptx","application/vnd.openxmlformats-officedocument.presentationml.presentation"} ,
			{".prf","application/pics-rules"} ,
			{".prm","application/octet-stream"} ,
			{".prx","application/octet-stream"} ,
			{".ps","application/postscript"} ,
			{".psd","application/octet-stream"} ,
			{".psm","application/octet-stream"} ,
			{".psp","application/octet-stream"} ,
			{".pub","application/x-mspublisher"} ,
			{".qt","video/quicktime"} ,
			{".qtl","application/x-quicktimeplayer"} ,
			{".qxd","application/octet-stream"} ,
			{".ra","audio/x-pn-realaudio"} ,
			{".ram","audio/x-pn-realaudio"} ,
			{".rar","application/octet-stream"} ,
			{".ras","image/x-cmu-raster"} ,
			{".rf","image/vnd.rn-realflash"} ,
			{".rgb","image/x-rgb"} ,
			{".rm","application/vnd.rn-realmedia"} ,
			{".rmi","audio/mid"} ,
			{".roff","application/x-troff"} ,
			{".rpm","audio/x-pn-realaudio-plugin"} ,
			{".rtf","application/rtf"} ,
			{".rtx","text/richtext"} ,
			{".scd","application/x-msschedule"} ,
			{".sct","text/scriptlet"} ,
			{".sea","application/octet-stream"} ,
			{".setpay","application/set-payment-initiation"} ,
			{".setreg","application/set-registration-initiation"} ,
			{".sgml","text/sgml"} ,
			{".sh","application/x-sh"} ,
			{".shar","application/x-shar"} ,
			{".sit","application/x-stuffit"} ,
			{".sldm","application/vnd.ms-powerpoint.slide.macroEnabled.12"} ,
			{".sldx","application/vnd.openxmlformats-officedocument.presentationml.slide"} ,
			{".smd","audio/x-smd"} ,
			{".smi","application/octet-stream"} ,
			{".smx","audio/x-smd"} ,
			{".smz","audio/x-smd"} ,
			{".snd","audio/basic"} ,
			{".snp","application/octet-stream"} ,
			{".spc","application/x-pkcs7-certificates"} ,
			{".spl","application/futuresplash"} ,
			{".spx","audio/ogg"} ,
			{".src","application/x-wais-source"} ,
			{".ssm","application/streamingmedia"} ,
			{".sst","application/vnd.ms-pki.certstore"} ,
			{".stl","application/vnd.ms-pki.stl"} ,
			{".sv4cpio","application/x-sv4cpio"} ,
			{".sv4crc","application/x-sv4crc"} ,
			{".svg","image/svg+xml"} ,
			{".svgz","image/svg+xml"} ,
			{".swf","application/x-shockwave-flash"} ,
			{".t","application/x-troff"} ,
			{".tar","application/x-tar"} ,
			{".tcl","application/x-tcl"} ,
			{".tex","application/x-tex"} ,
			{".texi","application/x-texinfo"} ,
			{".texinfo","application/x-texinfo"} ,
			{".tgz","application/x-compressed"} ,
			{".thmx","application/vnd.ms-officetheme"} ,
			{".thn","application/octet-stream"} ,
			{".tif","image/tiff"} ,
			{".tiff","image/tiff"} ,
			{".toc","application/octet-stream"} ,
			{".tr","application/x-troff"} ,
			{".trm","application/x-msterminal"} ,
			{".ts","video/vnd.dlna.mpeg-tts"} ,
			{".tsv","text/tab-separated-values"} ,
			{".ttf","application/octet-stream"} ,
			{".tts","video/vnd.dlna.mpeg-tts"} ,
			{".txt","text/plain"} ,
			{".u32","application/octet-stream"} ,
			{".uls","text/iuls"} ,
			{".ustar","application/x-ustar"} ,
			{".vbs","text/vbscript"} ,
			{".vcf","text/x-vcard"} ,
			{".vcs","text/plain"} ,
			{".vdx","application/vnd.ms-visio.viewer"} ,
			{".vml","text/xml"} ,
			{".vsd","application/vnd.visio"} ,
			{".vss","application/vnd.visio"} ,
			{".vst","application/vnd.visio"} ,
			{".vsto","application/x-ms-vsto"} ,
			{".vsw","application/vnd.visio"} ,
			{".vsx","application/vnd.visio"} ,
			{".vtx","application/vnd.visio"} ,
			{".wav","audio/wav"} ,
			{".wax","audio/x-ms-wax"} ,
			{".wbmp","image/vnd.wap.wbmp"} ,
			{".wcm","application/vnd.ms-works"} ,
			{".wdb","application/vnd.ms-works"} ,
			{".webm","video/webm"} ,
			{".wks","application/vnd.ms-works"} ,
			{".wm","video/x-ms-wm"} ,
			{".wma","audio/x-ms-wma"} ,
			{".wmd","application/x-ms-wmd"} ,
			{".wmf","application/x-msmetafile"} ,
			{".wml","text/vnd.wap.wml"} ,
			{".wmlc","application/vnd.wap.wmlc"} ,
			{".wmls","text/vnd.wap.wmlscript"} ,
			{".wmlsc","application/vnd.wap.wmlscriptc"} ,
			{".wmp","video/x-ms-wmp"} ,
			{".wmv","video/x-ms-wmv"} ,
			{".wmx","video/x-ms-wmx"} ,
			{".wmz","application/x-ms-wmz"} ,
			{".woff","font/x-woff"} ,
			{".wps","application/vnd.ms-works"} ,
			{".wri","application/x-mswrite"} ,
			{".wrl","x-world/x-vrml"} ,
			{".wrz","x-world/x-vrml"} ,
			{".wsdl","text/xml"} ,
			{".wtv","video/x-ms-wtv"} ,
			{".wvx","video/x-ms-wvx"} ,
			{".x","application/directx"} ,
			{".xaf","x-world/x-vrml"} ,
			{".xaml","application/xaml+xml"} ,
			{".xap","application/x-silverlight-app"} ,
			{".xbap","application/x-ms-xbap"} ,
			{".xbm","image/x-xbitmap"} ,
			{".xdr","text/plain"} ,
			{".xht","application/xhtml+xml"} ,
			{".xhtml","application/xhtml+xml"} ,
			{".xla","application/vnd.ms-excel"} ,
			{".xlam","application/vnd.ms-excel.addin.macroEnabled.12"} ,
			{".xlc","application/vnd.ms-excel"} ,
			{".xlm","application/vnd.ms-excel"} ,
			{".xls","application/vnd.ms-excel"} ,
			{".xlsb","application/vnd.ms-excel.sheet.binary.macroEnabled.12"} ,
			{".xlsm","application/vnd.ms-excel.sheet.macroEnabled.12"} ,
			{".xlsx","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"} ,
			{".xlt","application/vnd.ms-excel"} ,
			{".xltm","application/vnd.ms-excel.template.macroEnabled.12"} ,
			{".xltx","application/vnd.openxmlformats-officedocument.spreadsheetml.template"} ,
			{".xlw","application/vnd.ms-excel"} ,
			{".xml","text/xml"} ,
			{".xof","x-world/x-vrml"} ,
			{".xpm","image/x-xpixmap"} ,
			{".xps","application/vnd.ms-xpsdocument"} ,
			{".xsd","text/xml"} ,
			{".xsf","text/xml"} ,
			{".xsl","text/xml"} ,
			{".xslt","text/xml"} ,
			{".xsn","application/octet-stream"} ,
			{".xtp","application/octet-stream"} ,
			{".xwd","image/x-xwindowdump"} ,
			{".z","application/x-compress"} ,
			{".zip","application/x-zip-compressed"} 
        };

    /// <summary>
    /// Win32 NetBIOS computer-name query. On input lpnSize is the buffer size in characters; on
    /// success it holds the number of characters copied, excluding the terminator.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetComputerNameW(IntPtr lpBuffer, ref uint lpnSize);

    /// <summary>
    /// Extended form of the computer-name query; nameType selects which name format the system
    /// returns.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetComputerNameExW(int nameType, IntPtr lpBuffer, ref uint lpnSize);

#endregion

#region Private Methods

    /// <summary>
    /// Encoding.Default turns the bytes back into text, so any non-ASCII result depends on the
    /// platform default: the ANSI code page on .NET Framework, UTF-8 on .NET Core.
    /// Convert.FromBase64String throws FormatException on malformed input.
    /// </summary>
    internal static string DecodeBase64String(string b)
    {
        byte[] byteinput = Convert.FromBase64String(b);
        string h = Encoding.Default.GetString(byteinput, 0, byteinput.Length);
        return h;
    }

    /// <summary>
    /// Gate in front of ValidateKey. Outside developer mode it rejects every key, and it also
    /// rejects empty keys and keys longer than 2006 characters before any parsing. A null key
    /// throws on the Length access.
    /// </summary>
    internal static bool CheckLicense(string e, string c, bool devMode)
    {
        // With devMode false the result is false whatever the key is.
        if (!devMode)
            return false;

        if (e.Length > 2006)
        {
            return false;
        }

        if (e.Length == 0)
            return false;

        // The c argument is passed on, but ValidateKey chooses its salt from the key's own type
        // letter.
        if (MimeUtils.ValidateKey(e, c, devMode))
            return true;

        return false;
    }
    /// <summary>
    /// Checks a type-B key, which ValidateKey has already required to be 54 characters. Characters
    /// 15 to 19 form a number that must avoid a set of blocked values. The first 21 characters are
    /// then interleaved with the salt and hashed, and the hex digest must equal the remaining 33
    /// characters.
    /// </summary>
    internal static bool ValidateKeyB(string e, string c)
    {
        // Five characters starting at index 15. int.Parse throws FormatException unless they form
        // an integer, so a non-numeric field raises an exception instead of returning false.
        string length = e.Substring(15, 5);

        int iLength = int.Parse(length);
        if (iLength >= 1 && iLength <= 61)
        {
            return false;
        }

        if (iLength >= 63 && iLength <= 93)
        {
            return false;
        }

        if (iLength >= 96 && iLength <= 117)
        {
            return false;
        }

        if (iLength >= 119 && iLength <= 136)
        {
            return false;
        }

        if (iLength >= 138 && iLength <= 207)
        {
            return false;
        }

        if (iLength >= 209 && iLength <= 306)
        {
            return false;
        }

        if (iLength >= 308 && iLength <= 330)
        {
            return false;
        }

        if (iLength >= 330 && iLength <= 362)
        {
            return false;
        }

        if (iLength >= 364 && iLength <= 441)
        {
            return false;
        }

        if (iLength == 445)
        {
            return false;
        }

        if (iLength >= 461 && iLength <= 464)
        {
            return false;
        }

        if (iLength == 471)
        {
            return false;
        }

        if (iLength >= 501 && iLength <= 504)
        {
            return false;
        }

        if (iLength == 519)
        {
            return false;
        }

        if (iLength == 547)
        {
            return false;
        }

        if (iLength == 556)
        {
            return false;
        }

        if (iLength == 577)
        {
            return false;
        }

        if (iLength >= 634 && iLength <= 637)
        {
            return false;
        }

        if (iLength == 650)
        {
            return false;
        }

        if (iLength == 706)
        {
            return false;
        }

        if (iLength == 729)
        {
            return false;
        }

        if (iLength >= 738 && iLength <= 743)
        {
            return false;
        }

        if (iLength == 748)
        {
            return false;
        }

        if (iLength == 878)
        {
            return false;
        }

        if (iLength == 884)
        {
            return false;
        }

        if (iLength == 897)
        {
            return false;
        }

        if (iLength == 957)
        {
            return false;
        }

        if (iLength >= 961 && iLength <= 963)
        {
            return false;
        }

        // Splits the 54-character key into a 21-character prefix and a 33-character suffix. 33 is
        // 32 hex digits of a 16-byte digest plus the hyphen added below.
        string suffix = e.Substring(21);
        string prefix = e.Substring(0, 21);

        // Alternates prefix and salt characters until the prefix runs out: prefix "ABC" with salt
        // "xy" gives "AxByC". Salt characters past the 21st are ignored, and a shorter salt leaves
        // the remaining prefix characters unpaired.
        StringBuilder sb = new StringBuilder();
        int i = 0;
        int j = 0;
        while (i < prefix.Length)
        {
            sb.Append(prefix[i]);
            i++;
            if (j < c.Length)
            {
                sb.Append(c[j]);
                j++;
            }
        }

        Encoding ec = Encoding.Default;
        byte[] bInput = ec.GetBytes(sb.ToString());
        // The interleaved text is hashed as Encoding.Default bytes, so the expected suffix depends
        // on that encoding for any non-ASCII salt character.
        byte[] hash = CryptoInterop.ComputeMd5Hash(0, bInput, null);

        StringBuilder hex = new StringBuilder();
        for (i = 0; i < hash.Length; i++)
        {
            byte aByte = hash[i];

            hex.Append(aByte.ToString("X2"));
            // Puts a hyphen after the eighth byte's two hex digits, giving the 16-1-16 layout of
            // the key suffix.
            if (i == 7)
            {
                hex.Append("-");
            }
        }

        string targetHash = hex.ToString();

        // Lets 'U', 'V' and 'T' stand in for the digit zero in the suffix: a suffix reading "1U…"
        // compares as "10…". The comparison below also ignores case, so lowercase hex digits
        // match.
        suffix = suffix.Replace('U', '0');
        suffix = suffix.Replace('V', '0');
        suffix = suffix.Replace('T', '0');

        if (string.Compare(suffix, targetHash, true) == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same layout and hash check as ValidateKeyB, but with different number rules: the field must
    /// lie in 0..1000 and avoid a short list of single blocked values. A leading minus sign in the
    /// field parses as a negative number and is rejected by the range test.
    /// </summary>
    internal static bool ValidateKeyC(string e, string c)
    {
        string length = e.Substring(15, 5);

        int iLength = int.Parse(length);
        if (iLength < 0 || iLength > 1000)
        {
            return false;
        }

        if (iLength == 124)
        {
            return false;
        }

        if (iLength == 144)
        {
            return false;
        }

        if (iLength == 177)
        {
            return false;
        }

        if (iLength == 212)
        {
            return false;
        }

        if (iLength == 223)
        {
            return false;
        }

        if (iLength == 262)
        {
            return false;
        }

        if (iLength == 269)
        {
            return false;
        }

        if (iLength == 296)
        {
            return false;
        }

        if (iLength == 315)
        {
            return false;
        }

        if (iLength == 389)
        {
            return false;
        }

        if (iLength == 434)
        {
            return false;
        }

        if (iLength == 484)
        {
            return false;
        }

        if (iLength == 752)
        {
            return false;
        }

        if (iLength == 894)
        {
            return false;
        }

        if (iLength == 895)
        {
            return false;
        }

        // 21-character prefix and 33-character suffix, as for type-B keys.
        string suffix = e.Substring(21);
        string prefix = e.Substring(0, 21);

        // Interleaves prefix and salt one character each while the prefix lasts, exactly as in
        // ValidateKeyB.
        StringBuilder sb = new StringBuilder();
        int i = 0;
        int j = 0;
        while (i < prefix.Length)
        {
            sb.Append(prefix[i]);
            i++;
            if (j < c.Length)
            {
                sb.Append(c[j]);
                j++;
            }
        }

        Encoding ec = Encoding.Default;
        byte[] bInput = ec.GetBytes(sb.ToString());
        byte[] hash = CryptoInterop.ComputeMd5Hash(0, bInput, null);

        StringBuilder hex = new StringBuilder();
        for (i = 0; i < hash.Length; i++)
        {
            byte aByte = hash[i];

            hex.Append(aByte.ToString("X2"));
            if (i == 7)
            {
                hex.Append("-");
            }
        }

        string targetHash = hex.ToString();

        suffix = suffix.Replace('U', '0');
        suffix = suffix.Replace('V', '0');
        suffix = suffix.Replace('T', '0');

        // Compares after the 'U', 'V' and 'T' substitution and ignores case.
        if (string.Compare(suffix, targetHash, true) == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Hash check without a key layout. The caller supplies the prefix and the suffix separately,
    /// and the expected digest is 32 plain hex digits with no hyphen. Unlike the key validators, no
    /// characters of the suffix are substituted before the case-insensitive compare.
    /// </summary>
    internal static bool VerifyChecksum(string prefix, string c, string suffix)
    {
        StringBuilder sb = new StringBuilder();
        int i = 0;
        int j = 0;
        // Same one-for-one interleave of prefix and salt characters.
        while (i < prefix.Length)
        {
            sb.Append(prefix[i]);
            i++;
            if (j < c.Length)
            {
                sb.Append(c[j]);
                j++;
            }
        }

        Encoding ec = Encoding.Default;
        byte[] bInput = ec.GetBytes(sb.ToString());
        byte[] hash = CryptoInterop.ComputeMd5Hash(0, bInput, null);

        StringBuilder hex = new StringBuilder();
        for (i = 0; i < hash.Length; i++)
        {
            byte aByte = hash[i];                

            hex.Append(aByte.ToString("X2"));
        }

        string targetHash = hex.ToString();

        if (string.Compare(suffix, targetHash, true) == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Chooses the validator from the key's fourth character: 'B' or 'C', each requiring exactly 54
    /// characters. Keys of four characters or fewer, and any other type letter, return false.
    /// </summary>
    internal static bool ValidateKey(string e, string c, bool devMode)
    {
        if (e.Length > 4)
        {
            if (e[3] == 'B')
            {
                if (e.Length != 54)
                    return false;

                string key = KeyBSalt;
                return ValidateKeyB(e, key);
            }

            if (e[3] == 'C')            
            {
                if (e.Length != 54)
                    return false;
                
                string key = KeyCSalt;
                return ValidateKeyC(e, key);
            }            
        }

        return false;
    }

    /// <summary>
    /// Throws unless e equals an encoded constant, compared ignoring case. Then it judges expiry
    /// from the file time of the assembly that defines tt. The check returns false while the
    /// evaluation is valid and throws once it is expired.
    /// </summary>
    internal static bool CheckEvaluationExpired(string e, Type tt)
    {
        // The expected value and the exception message are both base64 literals decoded at call
        // time.
        if (string.Compare(e, DecodeBase64String("VHJ5SXQ="), true) != 0)
        {
            throw new Exception(DecodeBase64String("SW52YWxpZCBsaWNlbnNl"));
        }

        bool bExpired = false;

        // Any exception in this outer block, such as failing to read the assembly location or file
        // information, leaves bExpired at whatever value it already had.
        try
        {
            Assembly a = Assembly.GetAssembly(tt);

            string location = a.Location;

            FileInfo fi = new FileInfo(location);
            DateTime dt;
            try
            {
                //use last write time firstly																				
                dt = fi.LastWriteTime;
                // A write time more than two days ahead of the local clock counts as expired.
                if (dt.Ticks > DateTime.Now.AddDays(2).Ticks)
                {
                    //invalid file timestamp
                    bExpired = true;
                }

                // Allows 36 days from the write time. For example, a file written 40 days ago
                // reaches its limit 4 days ago, so the check below marks it expired.
                dt = dt.AddDays(36);
                                
                if (dt.Ticks < DateTime.Now.Ticks)
                {
                    bExpired = true;
                }

            }
            catch (Exception)
            {                           
                //fall back to the creation time
                dt = fi.CreationTime;
                // Used only when reading LastWriteTime throws: the creation time goes through the
                // same two-day and 36-day tests.
                if (dt.Ticks > DateTime.Now.AddDays(2).Ticks)
                {
                    //invalid file timestamp
                    bExpired = true;
                }

                dt = dt.AddDays(36);
                if (dt.Ticks < DateTime.Now.Ticks)
                {
                    bExpired = true;
                }

            }
        }
        catch (Exception)
        {            
        }

        // Expiry is reported only by an exception; the return value is always false.
        if (bExpired)
            throw new Exception(DecodeBase64String("SW52YWxpZCBsaWNlbnNl"));
        return false;
    }

    /// <summary>
    /// Decodes a header value that may contain RFC 2047 encoded words. A first pass unfolds the
    /// header into a flat byte array. A second pass walks each "=?charset?B|Q?text?=" word,
    /// decoding it with its own charset while keeping plain text between words. On return
    /// charsetName holds the last charset that resolved to an Encoding, or type if none did.
    /// </summary>
    public static string DecodeEncodedWords(ByteCursor input, string type, ref string charsetName)
    {
        if (input.Length == 0)
        {
            return "";
        }

        // The caller's type is the default charset for text outside encoded words and for the
        // whole value when it has none.
        charsetName = type;

        // Works on a copy, so the caller's cursor position is not moved.
        ByteCursor cursor = input.Copy();
        // Unfolding only removes bytes, so the input length is always enough.
        byte[] decoded = new byte[cursor.Length];
        ByteCursor idx = null;
        int len = 0;
        bool isEncoded = true;

        // Decides how folds are treated: plain text keeps a single space per fold, while encoded
        // text drops folds entirely so adjacent encoded words join up.
        if (ByteCursor.Find(cursor, "=?") == null)
        {
            isEncoded = false;
        }

        while (!cursor.IsEnd)
        {
            // Every CR and LF is dropped. If one tab or space follows the line break, it is
            // dropped too and, for plain text, replaced by a single space. "a\r\n b" therefore
            // becomes "a b" when plain and "ab" when encoded.
            if (cursor.Value == 13)
            {
                cursor = ByteCursor.Next(cursor);
                if (cursor.Value == 10)
                {
                    cursor = ByteCursor.Next(cursor);

                    if (cursor.Value == ' ' || cursor.Value == '\t')
                    {
                        cursor = ByteCursor.Next(cursor);
                        if (!isEncoded)
                        {
                            decoded[len] = 32;
                            len = len + 1;
                        }
                    }
                }
            }
            else if (cursor.Value == 10)
            {
                // A bare LF is handled the same way as CRLF.
                cursor = ByteCursor.Next(cursor);
                if (cursor.Value == ' ' || cursor.Value == '\t')
                {
                    cursor = ByteCursor.Next(cursor);
                    if (!isEncoded)
                    {
                        decoded[len] = 32;
                        len = len + 1;
                    }
                }
            }
            else
            {
                // Every other byte is copied unchanged.
                decoded[len] = cursor.Value;
                len = len + 1;
                cursor = ByteCursor.Next(cursor);
            }
        }

        Encoding dec = null;

        //detect default charset
        try
        {
            // Encoding.GetEncoding throws on an unknown name instead of returning null, so the
            // null test below catches that case and falls back to Encoding.Default.
            dec = Encoding.GetEncoding(charsetName);
        }
        catch (Exception)
        {
        }

        if (dec == null)
        {
            dec = Encoding.Default;
        }

        // With no "=?" marker the unfolded bytes are simply decoded with the default charset.
        if (!isEncoded)
            return dec.GetString(decoded, 0, len);
                    
        // Trims the buffer to the bytes actually written, so the cursor built next ends where the
        // data does.
        if(len < decoded.Length)
        {
            byte[] cc = new byte[len];
            Buffer.BlockCopy(decoded, 0, cc, 0, len);
            decoded = cc;
        }
        
        // Wraps the array in a ByteCursor through the cast defined for byte[]; rest marks the
        // first byte not yet consumed.
        cursor = (ByteCursor)decoded;
        ByteCursor rest = cursor;

        StringBuilder sb = new StringBuilder();

        byte[] unEncodedBytes = null;
        
        // Each iteration handles one encoded word starting at the next "=?" after rest.
        while ((cursor = ByteCursor.Find(rest, "=?")) != null)
        {
            int a = ByteCursor.Distance(cursor, rest);
            if (a > 0)
            {
                //a unencoded char and word
                string unencodedBlock = dec.GetString(rest.Buffer, rest.Offset, a);
                // Text between encoded words is kept only if it holds something besides spaces and
                // tabs. A lone space between two words is dropped, as RFC 2047 requires for
                // adjacent encoded words.
                string t = unencodedBlock.Trim("\t ".ToCharArray());
                if (t.Length > 0)
                {
                    // Pending base64 bytes are flushed before literal text so the output keeps the
                    // input order.
                    if (unEncodedBytes != null)
                    {
                        sb.Append(dec.GetString(unEncodedBytes, 0, unEncodedBytes.Length));
                        unEncodedBytes = null;
                    }
                    sb.Append(unencodedBlock);
                }
            }

            // Skips "=?" and finds the '?' that ends the charset name; without it the rest is left
            // for the trailing-text step.
            cursor = ByteCursor.Advance(cursor, "=?".Length);
            idx = cursor.IndexOf((byte)'?');

            if (idx == null)
                break;

            //encoding
            string charset = dec.GetString(cursor.Buffer, cursor.Offset, ByteCursor.Distance(idx, cursor));

            // Moves to the encoding letter.
            idx = ByteCursor.Next(idx);
            // A change of charset flushes the pending base64 bytes with the previous encoding; dec
            // still holds that encoding because it is replaced only below.
            if (charsetName.Length > 0 && unEncodedBytes != null && string.Compare(charsetName, charset, true) != 0)
            {
                sb.Append(dec.GetString(unEncodedBytes, 0, unEncodedBytes.Length));
                unEncodedBytes = null;
            }

            // An unknown charset name keeps the previous encoding and leaves charsetName
            // unchanged.
            try
            {
                dec = Encoding.GetEncoding(charset);
                charsetName = charset;
            }
            catch (Exception)
            {
            }

            if (dec == null)
                dec = Encoding.Default;
            
            bool fromQuotedPrintable = false;

            // Accepts 'b' or 'q' in either case, since LowerValue is compared. Any other letter
            // stops the scan, and the remaining bytes are handled by the trailing-text step.
            if (idx.LowerValue == 'b')
                fromQuotedPrintable = false;
            else if (idx.LowerValue == 'q')
                fromQuotedPrintable = true;
            else
                break;

            idx = ByteCursor.Next(idx);

            // The letter must be followed directly by '?', otherwise parsing stops.
            if (idx.Value != '?')
                break;

            idx = ByteCursor.Next(idx);

            cursor = idx.Copy();

            // Payload runs to the next "?="; an unterminated word stops the scan.
            idx = ByteCursor.Find(cursor, "?=");
            if (idx == null)
                break;

            // An empty payload ("=?utf-8?B??=") adds nothing but is still consumed.
            if (ByteCursor.Distance(idx, cursor) > 0)
            {
                byte[] buffer = new byte[ByteCursor.Distance(idx, cursor)];
                Buffer.BlockCopy(cursor.Buffer, cursor.Offset, buffer, 0, ByteCursor.Distance(idx, cursor));

                if (fromQuotedPrintable)
                {
                    // Q-encoded text is decoded immediately, so earlier base64 bytes have to be
                    // written out first.
                    if (unEncodedBytes != null)
                    {
                        sb.Append(dec.GetString(unEncodedBytes, 0, unEncodedBytes.Length));
                        unEncodedBytes = null;
                    }

                    int iLength = buffer.Length;
                    for (int i = 0; i < iLength; i++)
                    {
                        // In Q encoding '_' stands for a space. For example, "=?utf-8?Q?a_b?="
                        // decodes to "a b".
                        if (buffer[i] == '_')
                            buffer[i] = (byte)32;
                    }
                                        
                    // Two-pass call: the first run with a null output counts the bytes, then an
                    // array of that size is filled.
                    byte[] bDecoded = null;
                    int iDecode = DecodeQuotedPrintable(buffer, ref bDecoded);
                    bDecoded = new byte[iDecode];
                    DecodeQuotedPrintable(buffer, ref bDecoded);
                    sb.Append(dec.GetString(bDecoded, 0, bDecoded.Length));
                }
                else                    
                {
                    // Same two-pass sizing for base64.
                    byte[] bDecoded = null;
                    int iDecode = DecodeBase64(buffer, ref bDecoded);
                    bDecoded = new byte[iDecode];
                    DecodeBase64(buffer, ref bDecoded);

                    // Base64 bytes are held back and concatenated across consecutive words of the
                    // same charset. A multi-byte character split between two words is then decoded
                    // whole when the bytes are flushed.
                    if (unEncodedBytes == null)
                    {
                        unEncodedBytes = bDecoded;
                    }
                    else
                    {
                        byte[] newUnEncodedBytes = new byte[bDecoded.Length + unEncodedBytes.Length];

                        Buffer.BlockCopy(unEncodedBytes, 0, newUnEncodedBytes, 0, unEncodedBytes.Length);
                        Buffer.BlockCopy(bDecoded, 0, newUnEncodedBytes, unEncodedBytes.Length, bDecoded.Length);

                        unEncodedBytes = newUnEncodedBytes;
                    }                    
                }
            }            

            // Continues after "?="; rest now marks the start of text not yet emitted.
            cursor = ByteCursor.Advance(idx, "?=".Length);
            rest = cursor.Copy();
        }            

        // Writes out base64 bytes still pending from the last encoded word.
        if (unEncodedBytes != null)
        {
            sb.Append(dec.GetString(unEncodedBytes, 0, unEncodedBytes.Length));
            unEncodedBytes = null;
        }

        // Text after the last encoded word is appended only if it is not just spaces and tabs.
        if (!rest.IsEnd)
        {
            string tmp = dec.GetString(rest.Buffer, rest.Offset, rest.Length);
            string t = tmp.Trim("\t ".ToCharArray());
            if (t.Length > 0)
            {
                sb.Append(tmp);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Counts the bytes that are base64 digits or '='; every other byte, including line breaks, is
    /// skipped. With a null bOutput it only counts; otherwise it copies the kept bytes, so bOutput
    /// must be at least the size returned by a counting call.
    /// </summary>
    public static int FilterBase64Chars(byte[] bInput, ref byte[] bOutput)
    {
        int length = bInput.Length;
        int i = 0;
        int j = 0;

        for (i = 0; i < length; i++)
        {
            byte c = bInput[i];

            if ((c >= 'A' && c <= 'Z') ||
               (c >= 'a' && c <= 'z') ||
               (c >= '0' && c <= '9') ||
               c == '+' ||
               c == '/' ||
               c == '=')
            {
            	if(bOutput != null)
            	{
                	bOutput[j] = c;
                }
                
                j++;
            }
        }

        return j;
    }
    
    /// <summary>
    /// Decodes uuencoded lines between offset and offset+length using the two-pass protocol: a null
    /// data array only counts the output. The first printable character of each line is its length
    /// character and is consumed without being output. Each following group of four characters
    /// yields three bytes.
    /// </summary>
    public static int DecodeUuencoded(byte[] input, int offset, int length, ref byte[] data)
    {
    	int lenDecoded = 0;
        // Zero length returns 0 without touching the input.
        if(length == 0)
            return lenDecoded;
    	int escape = 0;
    	int cnt = 0;

    	// Cursor conversions over the array; the loop ends when ptrSrc reaches ptrEnd's offset.
    	ByteCursor ptrSrc = (ByteCursor)input;
    	ptrSrc = ByteCursor.Advance(ptrSrc, offset);
    	ByteCursor ptrEnd = ptrSrc.Copy();
    	ptrEnd = ByteCursor.Advance(ptrEnd, length);

    	while (ptrSrc.Offset != ptrEnd.Offset)
    	{
    		byte[] bytes = new byte[4];
    		cnt = 0;
    		// Collects up to four 6-bit values; each is the character code minus 32.
    		do
    		{
    			byte c = ptrSrc.Value;
    			ptrSrc = ByteCursor.Next(ptrSrc);

    			// '`' is 32 + 0 in uuencoding, so it maps to 32 here and becomes 0 after the
    			// subtraction below.
    			if (c == '`')
    			{
    				// a '`' stands for a space
    				c = 32;
    			}
    			else if (c == '\r' || c == '\n')
    			{
    				// A CR also skips the byte after it, normally the LF. Resetting escape makes
    				// the next printable character the new line's length character.
    				if (c == '\r')
    					ptrSrc = ByteCursor.Next(ptrSrc);
    				// A zero byte after a line break, or a zero byte as data, ends the group
    				// early.
    				if (ptrSrc.Value == 0)
    					break;

    				escape = 0;
    			}
    			else if (c == 0)
    				break;

    			// Before the length character has been seen, spaces and control characters are
    			// skipped. After it, a space counts as the value 0.
    			if (c > ' ' || escape > 0)
    			{
    				c -= 32;

    				if (escape == 0)
    				{
    					escape = c;
    				}
    				else
    				{
    					bytes[cnt] = c;
    					cnt++;
    				}
    			}

    		}while (ptrSrc < ptrEnd && cnt < 4);


    		// Packs four 6-bit values into three bytes, keeping the low 8 bits of each sum. For
    		// example, "0V%T" gives 16, 54, 5, 52, which produce 67, 97, 116 ("Cat").
    		if (data != null)
    		{
    			data[lenDecoded] = (byte)((bytes[0] << 2) + (bytes[1] >> 4));
    			data[lenDecoded + 1] = (byte)((bytes[1] << 4) + (bytes[2] >> 2));
    			data[lenDecoded + 2] = (byte)((bytes[2] << 6) + bytes[3]);
    		}

    		// Each group adds three bytes to the count, whether or not data is supplied.
    		lenDecoded += 3;
    	}

    	return lenDecoded;
    }        

    /// <summary>
    /// Decodes base64 using the two-pass protocol: with a null bOutput it returns only the decoded
    /// size. Non-base64 bytes are filtered out first. The filtered text is expected to hold whole
    /// groups of four characters. Inputs shorter than three bytes, or with fewer than three base64
    /// characters, decode to nothing.
    /// </summary>
    public static int DecodeBase64(byte[] bInput, ref byte[] bOutput)
    {
        int i = 0;
        int j = 0;
        int count = 0;
        int iRet = 0;

        byte[] temp = new byte[3];

        if (bInput.Length < 3)
        {
            iRet = 0;
            return iRet;
        }

        byte[] cleanB64 = null;
        // Counting pass of FilterBase64Chars, used to size cleanB64.
        i = FilterBase64Chars(bInput, ref cleanB64);

        if (i < 3)
        {
            iRet = 0;
            return iRet;
        }

        cleanB64 = new byte[i];

        i = FilterBase64Chars(bInput, ref cleanB64);
        // Counts trailing '=' padding characters.
        while (cleanB64[i - count - 1] == '=')
            count++;


        // Every four characters carry three bytes, minus one byte per pad. For example, "TWE="
        // gives 4*3/4 - 1 = 2 bytes.
        iRet = (i * 3) / 4 - count;
        if (bOutput == null)
            return iRet;

        int srcOffset = 0;
        int destOffset = 0;
        byte[] aChar = new byte[4];
        byte[] bChar = new byte[3];

        // Decodes every group except the last at full width.
        for (j = 0; j < i / 4 - 1; j++)
        {
            Buffer.BlockCopy(cleanB64, srcOffset, aChar, 0, 4);
            DecodeBase64Quad(aChar, bChar);
            srcOffset += 4;
            Buffer.BlockCopy(bChar, 0, bOutput, destOffset, 3);
            destOffset += 3;
        }

        // The last group may be padded, so only 3 - count of its bytes are written.
        aChar = new byte[4];
        Buffer.BlockCopy(cleanB64, srcOffset, aChar, 0, 4);
        DecodeBase64Quad(aChar, temp);

        for (i = 0; i < 3 - count; i++)
        {
            bOutput[i + destOffset] = temp[i];
        }

        return iRet;
    }

    /// <summary>
    /// Turns four base64 digits into three bytes. Characters outside the alphabet, including '=',
    /// contribute the value 0.
    /// </summary>
    private static void DecodeBase64Quad(byte[] bSrc, byte[] bTarget)
    {
        uint source = 0;
        int i = 0;
        for (i = 0; i < 4; i++)
        {
            // Builds a 24-bit value six bits at a time. For example, "TWFu" gives 19, 22, 5, 46,
            // which is 0x4D616E.
            source <<= 6;
            if (bSrc[i] >= 'A' && bSrc[i] <= 'Z')
                source += (uint)(bSrc[i] - 'A');
            else if (bSrc[i] >= 'a' && bSrc[i] <= 'z')
                source += (uint)(bSrc[i] - 'a') + 26;
            else if (bSrc[i] >= '0' && bSrc[i] <= '9')
                source += (uint)(bSrc[i] - '0') + 52;
            else if (bSrc[i] == '+')
                source += 62;
            else if (bSrc[i] == '/')
                source += 63;
        }

        // Splits the 24-bit value most significant byte first: 0x4D616E becomes 0x4D, 0x61, 0x6E
        // ("Man").
        bTarget[2] = (byte)(source & 0x0ff);
        source >>= 8;
        bTarget[1] = (byte)(source & 0x0ff);
        source >>= 8;
        bTarget[0] = (byte)(source & 0x0ff);
        source >>= 8;
    }

    /// <summary>
    /// Makes a string safe for use as a host name: ASCII letters, digits, '.', '-' and '_' are
    /// kept, and every other UTF-16 code unit becomes four lowercase hex digits with no separator.
    /// For example, "MY PC" becomes "MY0020PC".
    /// </summary>
    public static string EscapeName(string input)
    {        
        StringBuilder sb = new StringBuilder();
        int i = 0;
        int iLength = input.Length;
        string plainChars = ".-_ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        for (i = 0; i < iLength; i++)
        {
            char c = input[i];
            if (plainChars.IndexOf(c) != -1)
            {
                sb.Append(c);
                continue;
            }

            // Convert.ToInt16 throws OverflowException for a character above 0x7FFF, so such input
            // does not produce an escape.
            short num = Convert.ToInt16(c);
            sb.Append(num.ToString("x4"));
        }                

        return sb.ToString();
    }

    //decode the quoted-printable encoded data to a byte array
    public static int DecodeQuotedPrintable(byte[] bEncoded, ref byte[] bOutput)
    {
        // Two-pass protocol: with a null bOutput only the decoded length is counted, and the same
        // input must be passed again with an array of that size.
        int cnt = 0;
        int iLength = bEncoded.Length;
        int index = 0;

        while (index < iLength)
        {
            byte c = bEncoded[index++];
            // An escape needs two more bytes. A trailing "=" or "=X" at the very end of the input
            // is dropped without output.
            if (c == '=')
            {
                if (index >= iLength) break;

                c = bEncoded[index++];

                if (index >= iLength) break;

                // "=" followed by CR or LF is a soft line break and produces nothing. For example,
                // "a=\r\nb" decodes to "ab".
                if (c == '\r' || c == '\n')
                {
                    // Skips the LF bytes that follow the break.
                    while (index < iLength && bEncoded[index] == '\n')
                    {
                        index++;
                        if (index >= iLength)
                        {
                            break;
                        }
                    }

                    // When at least four bytes remain and the next line starts with "..", one dot
                    // is dropped, undoing SMTP dot-stuffing.
                    if (index + 3 < iLength)
                    {
                        if (bEncoded[index] == '.' && bEncoded[index + 1] == '.')
                        {
                            index++;
                        }
                    }
                    continue;
                }
                // The second hex digit is read only after the bounds check, so c1 may be computed
                // for a pair that is later dropped.
                byte c1 = HexDigitValue(c);

                if (index >= iLength) break;

                c = bEncoded[index++];

                if (index > iLength) break;

                byte c2 = HexDigitValue(c);

                // A malformed escape such as "=ZZ" is copied as its three original bytes, and the
                // count grows by 3 in the counting pass as well.
                if (c1 == 0xff || c2 == 0xff)
                {
                    //invalid escape sequence, keep the characters as they are
                    if (bOutput != null)
                    {
                        bOutput[cnt++] = 0x3D;

                        bOutput[cnt++] = bEncoded[index - 2];
                        bOutput[cnt++] = bEncoded[index - 1];
                    }
                    else
                    {
                        cnt += 3;
                    }
                    
                    continue;
                }

                // High nibble then low nibble: "=3D" gives 0x30 | 0x0D = 0x3D.
                c1 <<= 4;

                if (bOutput != null)
                {
                    bOutput[cnt] = (byte)((c1 | c2) & 0xff);
                }

                cnt++;
            }
            else
            {
                if (bOutput != null)
                    bOutput[cnt] = c;
                cnt++;
            }
        }
        return cnt;
    }

    //0 - 15, 0xff for an invalid digit
    private static byte HexDigitValue(byte bInput)
    {
        // Accepts upper and lower case hex letters; '=' is rejected like any other non-hex byte.
        if (bInput >= '0' && bInput <= '9')
            return (byte)(bInput - '0');

        if (bInput >= 'A' && bInput <= 'F')
            return (byte)(bInput - 'A' + 10);

        if (bInput >= 'a' && bInput <= 'f')
            return (byte)(bInput - 'a' + 10);

        if (bInput == '=')
            return 0xff;

        return 0xff;
    }

    /// <summary>
    /// Reads the bytes as big-endian UTF-16 code units, two bytes per character. For example,
    /// {0x00, 0x41} gives "A". A final odd byte becomes the high half with a zero low byte: {0x41}
    /// gives U+4100.
    /// </summary>
    public static string BytesToUnicodeString(byte[] bArray)
    {        
        StringBuilder sb = new StringBuilder();
        int i = 0;
        int iLength = bArray.Length;

        while (i < iLength)
        {
            int a = (int)bArray[i];
            int b = 0;

            i++;
            if (i < iLength)
            {
                b = (int)bArray[i++];
            }

            a <<= 8;
            a += b;

            sb.Append(Convert.ToChar(a));
        }

        return sb.ToString();
    }
          
    public static String ReadFile(String fileName, Encoding decoding)
    {
        String httpheader = "http";

        // The prefix test is a case-insensitive regular expression anchored at the start of the
        // name.
        if (System.Text.RegularExpressions.Regex.IsMatch(fileName, "^" + httpheader + "s?://", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            System.Net.WebRequest request = System.Net.WebRequest.Create(fileName);
            System.Net.WebResponse response = request.GetResponse();

            Stream iostream = response.GetResponseStream();

            StringBuilder sb = new StringBuilder();

            byte[] buf = new byte[512];
            int read = 0;
            // Reads 512 bytes at a time; each chunk is decoded on its own and appended.
            while ((read = iostream.Read(buf, 0, buf.Length)) > 0)
            {
                sb.Append(decoding.GetString(buf, 0, read));
            }
            iostream.Close();
            response.Close();

            return sb.ToString();
        }

        using FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

        // The buffer is sized to the whole file and filled with a single Read call before
        // decoding.
        byte[] buffer = new byte[fs.Length];

        fs.Read(buffer, 0, (int)fs.Length);
        fs.Close();

        return decoding.GetString(buffer, 0, buffer.Length);

    }

    /// <summary>
    /// Builds a Message-ID. It hashes the decimal time and index, takes the lowercase hex digest,
    /// stamps the index as hex at position 24, and then shapes the text for the requested style.
    /// Any style not handled below returns an empty string.
    /// </summary>
    public static string GenerateMessageId(string hostName, MailStyle style, long lMilliSecondsTime, int idx)
    {
        // Plain concatenation of the two numbers: time 1000 and idx 5 give "10005".
        string hex = string.Format("{0}{1}", lMilliSecondsTime, idx);

        byte[] hash = CryptoInterop.ComputeMd5Hash(0, Encoding.Default.GetBytes(hex), null);

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < hash.Length; i++)
        {
            byte aByte = hash[i];

            sb.Append(aByte.ToString("x2"));
        }

        // Three lowercase hex digits replace characters 24 to 26. For example, idx 5 writes "005"
        // and idx 300 writes "12c". An index of 0x1000 or more gives more digits and lengthens the
        // string.
        string autoname = idx.ToString("x3");
        sb.Remove(24, 3);
        sb.Insert(24, autoname);

        // Uses the whole hex string as the local part: "<hex@host>".
        if (style == MailStyle.EnvelopeOnly)
        {
            string s = sb.ToString();
            return string.Format("<{0}@{1}>", s, hostName);
        }

        if (style == MailStyle.OutlookExpressStyle)
        {
            // Fixed markers: '0' at positions 0, 1, 22 and 23, and '$' at 12 and 21. The text is
            // then cut to 30 characters before the "@host" part is added.
            sb[0] = '0';
            sb[1] = '0';
            sb[12] = '$';
            sb[21] = '$';
            sb[22] = '0';
            sb[23] = '0';

            sb.Remove(30, sb.Length - 30);

            return string.Format("<{0}@{1}>", sb.ToString(), hostName);            
        }

        if (style == MailStyle.OutlookStyle)
        {
            // Keeps 28 characters and maps the digits 0-9 to 'g'-'p'. After ToUpper every
            // character is a letter (A-F or G-P), and the host is joined with '.' rather than '@'.
            sb.Remove(28, sb.Length - 28);

            //convert number to char
            string ss = sb.ToString();
            sb.Remove(0, sb.Length);

            for(int k = 0; k < ss.Length; k++)
            {
                int c = ss[k];
                if (c >= '0' && c <= '9')
                {
                    c = 'g' + (c - '0');
                }

                sb.Append(Convert.ToChar(c));
            }

            return string.Format("<{0}.{1}>", sb.ToString().ToUpper(), hostName);
        }

        return "";
    }

    /// <summary>
    /// Returns a lowercase host name for ids and boundaries. It takes the Windows computer name
    /// when the call succeeds with 1 to 69 characters, and "unknown.local" otherwise. The name is
    /// then escaped and given a dot if it has none: "MYPC" becomes "mypc.domain".
    /// </summary>
    public static string GetLocalHostName()
    {
        uint requiredSize = 256;
        // The unmanaged buffer is allocated here and freed below on every path, since nothing in
        // between throws.
        IntPtr outBuffer = Marshal.AllocHGlobal((int)requiredSize + 1);
        bool gotName = GetComputerNameW(outBuffer, ref requiredSize);

        string hostName = "unknown.local";

        // On success requiredSize holds the characters copied, so this accepts names of 1 to 69
        // characters.
        if (gotName && requiredSize > 0 && requiredSize < 70)
        {
            hostName = Marshal.PtrToStringUni(outBuffer);
        }

        Marshal.FreeHGlobal(outBuffer);

        // Characters outside letters, digits, '.', '-' and '_' become hex, and ".domain" is added
        // when no dot remains.
        hostName = EscapeName(hostName);
        if (hostName.IndexOf(".") == -1)
            hostName += ".domain";

        return hostName.ToLower();
    }


    /// <summary>
    /// Boundary text of the form low_offset@host: the low 32 bits of the current tick count in
    /// decimal, the offset padded to ten digits, and the host name. For example, low bits 123 with
    /// iOffset 7 give "123_0000000007@host".
    /// </summary>
    public static string GenerateBoundary(string hostName, MailStyle style, int iOffset)
    {
        long now = DateTime.Now.Ticks;

        uint low = (uint)now;

        return string.Format("{0}_{1}@{2}", low, iOffset.ToString("d10"), hostName);
    }

    /// <summary>
    /// Resolves a relative file or URL reference against a root. An absolute reference is returned
    /// unchanged; otherwise the parts are joined with '/' when the root contains a forward slash
    /// and with '\' otherwise. For example, ("a.png", "C:\mail") gives "C:\mail\a.png".
    /// </summary>
    public static string CombineUrlOrPath(string strSubFolder, string strRootFolder)
    {
        // Any colon, such as a drive letter or a URL scheme, marks the reference as absolute.
        if (strSubFolder.IndexOf(":") != -1)
            return strSubFolder;

        string t = "\\/";
        string rf = strRootFolder.TrimEnd(t.ToCharArray());
        if (strSubFolder.IndexOfAny(t.ToCharArray()) == 0)
        {
            if (0 == string.Compare(rf, 0, "http://", 0, "http://".Length, true))
            {
                int i = rf.IndexOfAny(t.ToCharArray(), "http://".Length);
                if (i != -1)
                {
                    rf = rf.Substring(0, i);
                }
            }
            else if (0 == string.Compare(rf, 0, "https://", 0, "https://".Length, true))
            {
                int i = rf.IndexOfAny(t.ToCharArray(), "https://".Length);
                if (i != -1)
                {
                    rf = rf.Substring(0, i);
                }
            }
        }

        // Leading slashes are removed so the join adds exactly one separator.
        string sf = strSubFolder.TrimStart(t.ToCharArray());
        if (rf.IndexOf('/') != -1)
        {
            return string.Format("{0}/{1}", rf, sf);
        }

        return string.Format("{0}\\{1}", rf, sf);
    }

    /// <summary>
    /// Maps the transfer-encoding enum to its Content-Transfer-Encoding token; any value not listed
    /// gives "7bit".
    /// </summary>
    public static string GetTransferEncodingName(TransferEncodingType transType)
    {
        //add Content-Transfer-Encoding
        string enc = "7bit";
        switch (transType)
        {
            case TransferEncodingType.Encoding7bit:
                enc = "7bit";
                break;
            case TransferEncodingType.EncodingBase64:
                enc = "base64";
                break;
            case TransferEncodingType.EncodingQuotedPrintable:
                enc = "quoted-printable";
                break;
            case TransferEncodingType.Encoding8bit:
                enc = "8bit";
                break;
            // Writes the same token as Encoding8bit.
            case TransferEncodingType.Encoding8bitNoWrap:
                enc = "8bit";
                break;
        }

        return enc;
    }

    /// <summary>
    /// Tells whether a byte needs an =XX escape under each quoted-printable mode. The default mode
    /// keeps CR, LF and tab literal, header mode escapes every control byte, and the remaining
    /// modes keep only tab. '=' and bytes above 126 are escaped in every mode.
    /// </summary>
    private static bool IsQuotedPrintableSpecial(byte b, QuotedPrintableEncodingType qpt)
    {
        if (QuotedPrintableEncodingType.EncodingDefault == qpt)
        {
            return b == '=' || b > 126 || (b < 32 && b != 13 && b != 10 && b != 9 && b != 32);
        }

        if (QuotedPrintableEncodingType.EncodingHeader == qpt)
        {
            return b == '=' || b > 126 || (b < 32);
        }

        return b == '=' || b > 126 || (b < 32 && b != 9 && b != 32);
    }

    /// <summary>
    /// Encodes a header value as RFC 2047 encoded words in the given charset. In default mode it
    /// encodes with base64 only when NeedsEncoding says so, and otherwise returns the value
    /// unchanged. Base64 output is split into several words joined by folding; Q output is one
    /// word.
    /// </summary>
    public static string EncodeHeader(string value, string charset, HeaderEncodingType headerEncoding)
    {
        HeaderEncodingType encodingType = headerEncoding;
        if (encodingType == HeaderEncodingType.EncodingDefault)
        {
            encodingType = NeedsEncoding(value, charset) ? HeaderEncodingType.EncodingBase64 : HeaderEncodingType.EncodingNone;
        }

        //No encoding
        if (encodingType == HeaderEncodingType.EncodingNone)
        {
            return value;
        }

        // Only the exact name "utf-8", ignoring case, switches on the UTF-8 size estimates below.
        bool utf8 = string.Compare(charset, "utf-8", true) == 0;

        // Encoding.GetEncoding throws for an unknown charset name, so an invalid charset raises an
        // exception here.
        Encoding ec = Encoding.GetEncoding(charset);
        byte[] data = ec.GetBytes(value);

        string headerValue;

        if (encodingType == HeaderEncodingType.EncodingBase64)
        {
            headerValue = "";
            // Round-trips the value through the charset, so characters the charset cannot
            // represent are already replaced before chunking.
            string encoded = ec.GetString(data, 0, data.Length);

            int leftChars = encoded.Length;
            int iEncode = 0;
            bool mark = false;

            // Each outer pass builds one chunk of characters whose estimated byte size reaches 36
            // and encodes it as its own word. A multi-byte character is therefore never split
            // between two words.
            do {
                StringBuilder sb = new StringBuilder();
                int length = 0;
                do
                {
                    if (iEncode >= leftChars)
                        break;

                    char c = encoded[iEncode];

                    iEncode++;

                    // For other charsets, characters below 255 count one byte and others count
                    // two.
                    if (!utf8)
                    {
                        if (c < 255)
                        {
                            length++;
                        }
                        else
                        {
                            length += 2;
                        }
                    }
                    else if (c < 0x7f)
                    {
                        // UTF-8 estimates: 1 byte below 0x7F, 2 below 0x7FF, and 4 below 0x2000.
                        mark = false;
                        length++;
                    }
                    else if (c < 0x7ff)
                    {
                        mark = false;
                        length += 2;
                    }
                    else if (c < 0x2000)
                    {
                        mark = false;
                        length += 4;
                    }
                    else
                    {
                        // Characters from 0x2000 up are counted in pairs, 6 bytes per pair. A
                        // chunk therefore cannot end right after the first of two such consecutive
                        // characters, which keeps surrogate pairs together.
                        if (mark)
                        {
                            length += 6;
                            mark = false;
                        }
                        else
                        {
                            mark = true;
                        }
                    }

                    sb.Append(c);
                }while (length < 36);

                // An empty chunk, possible only when the input is exhausted, produces no word.
                if (sb.Length > 0)
                {
                    string text = sb.ToString();
                    byte[] inputValue = ec.GetBytes(text);
                    // With a 1024-character line limit the chunk's base64 comes out as one
                    // unbroken line.
                    byte[] headerData = EncodeBase64(inputValue, 1024, FoldingSeparator);

                    headerValue = headerValue + string.Format("=?{0}?B?{1}?=", charset, 
                        Encoding.ASCII.GetString(headerData, 0, headerData.Length));

                    // Words after the first start on a folded continuation line.
                    if (iEncode < leftChars)
                    {
                        // Sets a line feed here to split a long header into multiple lines
                        headerValue += "\r\n\t";
                    }
                }

            } while (iEncode < leftChars);        
        }
        else
        {
            //Replace ' ' to '_', after '_' itself is encoded
            string encodedvalue = EncodeQuotedPrintable(data, LineLength, FoldingSeparator, QuotedPrintableEncodingType.EncodingHeader).Replace(' ', '_');
            // The Q form gets no wrapping in header mode; surrounding whitespace and line breaks
            // are trimmed before the text is wrapped in "=?charset?Q?…?=". For example, "a b"
            // becomes "=?utf-8?Q?a_b?=".
            encodedvalue = encodedvalue.Trim("\r\n\t ".ToCharArray());

            headerValue = string.Format("=?{0}?Q?{1}?=", charset, encodedvalue);
        }

        return headerValue;
    }

    /// <summary>
    /// Decides whether a header value needs encoding. Values of 56 or more characters always do, as
    /// do values whose byte count in the charset differs from their character count and values
    /// containing any byte outside 32..126. For example, "Hello" needs none, while "Héllo" in UTF-8
    /// is 6 bytes for 5 characters and does.
    /// </summary>
    public static bool NeedsEncoding(string value, string charset)
    {
        if (value.Length >= 56)
            return true;

        Encoding ec = Encoding.GetEncoding(charset);
        byte[] data = ec.GetBytes(value);

        //One char is one char
        if (value.Length != data.Length)
            return true;

        int i = 0;
        int length = data.Length;
        for (i = 0; i < length; i++)
        {
            byte abyte = data[i];
            // Only printable ASCII passes; tabs and other control bytes force encoding.
            if ((abyte > 126) || (abyte < 32))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Wraps encoded text so each produced line holds about maxLength bytes. Existing line breaks
    /// are kept, and a break is placed after the last space, tab, ';', ',', '?' or '!' in each
    /// window. A window without any of these is cut at its full length.
    /// </summary>
    public static string WrapText(byte[] input, int maxLength, string lineFeed, string charset)
    {
        StringBuilder output = new StringBuilder();

        if (input == null)
        {
            return output.ToString();
        }

        string fd = lineFeed == null ? "\r\n" : lineFeed;

        // Windows smaller than 10 bytes are widened to 10.
        if (maxLength < 10)
            maxLength = 10;

        char[] punct = new char[] { ' ', '\t', ';', ',', '?', '!' };

        // Encoding.GetEncoding throws on an unknown charset name.
        Encoding ec = Encoding.GetEncoding(charset);

        int i = 0;
        while (i < input.Length)
        {
            // The final stretch shorter than a window is appended as is, with no line feed.
            if (input.Length - i < maxLength)
            {
                output.Append(ec.GetString(input, i, input.Length - i));
                break;
            }

            // A new decoder is used for each window with flush false, so bytes of a character cut
            // at the window edge are left for the next window.
            int thisLimit = maxLength;
            char[] chars = new char[thisLimit];
            int thisCount = ec.GetDecoder().GetChars(input, i, thisLimit, chars, 0, false);
            string thisPiece = new string(chars, 0, thisCount);

            int ind = -1;
            //search the interrupt flag, Environment.NewLine

            while ((ind = thisPiece.IndexOf("\n")) != -1)
            {
                // Text up to and including each LF in the window is copied. i then jumps past the
                // matching LF byte in the input, and the next outer pass starts there.
                output.Append(thisPiece.Substring(0, ind + 1));
                thisPiece = thisPiece.Substring(ind + 1);

                i = Array.IndexOf(input, (byte)'\n', i) + 1;
            }

            //find the last interrupt char
            if (thisPiece.Length >= thisCount)
            {
                // If the byte checked just past the window is CR or LF, the window is copied
                // without an added break, since a line end follows anyway.
                if (i + ec.GetByteCount(thisPiece) < input.Length - 1)
                {
                    if (input[i + ec.GetByteCount(thisPiece) + 1] == '\r' || input[i + ec.GetByteCount(thisPiece) + 1] == '\n')
                    {
                        output.Append(thisPiece);
                        i += ec.GetByteCount(thisPiece);
                        continue;
                    }
                }

                // Breaks after the last break character, which stays on the current line, and
                // advances by the bytes of that text only.
                ind = thisPiece.LastIndexOfAny(punct);
                if (ind != -1)
                {
                    //append the piece of string, prevent the endless loop
                    output.Append(thisPiece.Substring(0, ind + 1));

                    //insert carriage return
                    output.Append(fd);

                    i += ec.GetByteCount(thisPiece.Substring(0, ind + 1));
                }
                else
                {
                    // No break character: the whole window is emitted followed by the line feed.
                    output.Append(thisPiece);

                    output.Append(fd);

                    i += ec.GetByteCount(thisPiece);
                }
            }
        }


        return output.ToString();
    }

    /// <summary>
    /// Character-based form of the byte wrapper above with the same break rules. For example,
    /// ("aaaa bbbb cccc", 10, "\r\n") gives "aaaa bbbb \r\ncccc": the first window ends with a
    /// space at index 9, and the last four characters are shorter than a window.
    /// </summary>
    public static string WrapText(string input, int maxLength, string lineFeed)
    {
        StringBuilder output = new StringBuilder();

        if (input == null)
        {
            return output.ToString();
        }

        string fd = lineFeed == null ? "\r\n" : lineFeed;

        if (maxLength < 10)
            maxLength = 10;

        char[] punct = new char[] { ' ', '\t', ';', ',', '?', '!' };

        int i = 0;
        while (i < input.Length)
        {
            // Remaining text shorter than maxLength is appended unchanged.
            if (input.Length - i < maxLength)
            {
                output.Append(input.Substring(i));
                break;
            }

            int thisLimit = maxLength;
            // Every window is exactly maxLength characters, since shorter remainders were handled
            // above.
            string thisPiece = input.Substring(i, thisLimit);

            int ind = -1;
            //search the interrupt flag, Environment.NewLine

            while ((ind = thisPiece.IndexOf("\n")) != -1)
            {
                output.Append(thisPiece.Substring(0, ind + 1));
                thisPiece = thisPiece.Substring(ind + 1);

                // Advances past each LF found, counting within the window.
                i += ind + 1;
            }

            //find the last interrupt char
            if (thisPiece.Length >= maxLength)
            {
                // A CR or LF at the checked position after the window suppresses the inserted
                // break.
                if (i + thisPiece.Length < input.Length - 1)
                {
                    if (input[i + thisPiece.Length + 1] == '\r' || input[i + thisPiece.Length + 1] == '\n')
                    {
                        output.Append(thisPiece);
                        i += thisPiece.Length;
                        continue;
                    }
                }

                // The break character stays at the end of the current line; the next window starts
                // just after it.
                ind = thisPiece.LastIndexOfAny(punct);
                if (ind != -1)
                {
                    //append the piece of string, prevent the endless loop
                    output.Append(thisPiece.Substring(0, ind + 1));

                    //insert carriage return
                    output.Append(fd);

                    i += ind + 1;
                }
                else
                {
                    output.Append(thisPiece);

                    output.Append(fd);

                    i += thisPiece.Length;
                }
            }
        }


        return output.ToString();
    }

    /// <summary>
    /// Returns the text after the last '/' or '\' with surrounding whitespace trimmed. For example,
    /// "C:\dir/a b.txt " gives "a b.txt", and a name ending in a separator gives "".
    /// </summary>
    public static string GetFileName(string fileName)
    {
        //get file name
        string str = "";

        string RESERVED_MARKS = @"\/";
        char[] dirChars = RESERVED_MARKS.ToCharArray();

        int slash = fileName.LastIndexOfAny(dirChars);
        if (slash == -1)
        {
            str = fileName.Trim();
        }
        else
        {
            str = fileName.Substring(slash + 1).Trim();
        }

        return str;
    }

    /// <summary>
    /// Copies data byte by byte to unmanaged memory starting at ptr+offset; the caller owns the
    /// memory and must ensure offset plus data.Length fits in it.
    /// </summary>
    public static void WriteIntPtr(IntPtr ptr, int offset, byte[] data)
    {
        int i = 0;
        int iLength = data.Length;

        for (i = 0; i < iLength; i++)
        {
            Marshal.WriteByte(ptr, offset + i, data[i]);
        }
    }

    //Base64 data, each line ends with the line feed

    public static byte[] EncodeBase64(byte[] bInput, int maxLength, string lineFeed)
    {
        // Two-pass use of the overload below: a null output first measures the length, then the
        // array is filled.
        byte[] bOutput = null;
        int outLength = 0;
        
        EncodeBase64(bInput, maxLength, lineFeed, ref bOutput, ref outLength);

        bOutput = new byte[outLength];

        EncodeBase64(bInput, maxLength, lineFeed, ref bOutput, ref outLength);

        return bOutput;
    }

    /// <summary>
    /// Base64-encodes bInput, inserting the line feed after each line of at least maxLength
    /// characters. With a null bOutput it only computes the total length into len. The same
    /// arguments must be used in both passes so the sizes match.
    /// </summary>
    internal static int EncodeBase64(byte[] bInput, int maxLength, string lineFeed, ref byte[] bOutput, ref int len)
    {
        // Null or empty input gives length 0 and writes nothing.
        if (bInput == null || bInput.Length == 0)
        {
            len = 0;
            return len;
        }

        string fd = lineFeed == null ? "\r\n" : lineFeed;

        // The line feed is written as its Encoding.Default bytes.
        byte[] abFeed = Encoding.Default.GetBytes(fd);

        //at least 12, 12+2 <= 76
        if (maxLength < 12)
            maxLength = 12;

        // A maxLength that is not a multiple of 4 is raised by its remainder: 76 stays 76, 13
        // becomes 14. Lines grow in steps of four characters, so with 14 a break comes after 16.
        int i = maxLength % 4;

        if (i != 0)
        {
            maxLength += i;
        }

        int inputLength = bInput.Length;
        byte[] inputTriple = new byte[3];
        int inputOffset = 0;
        int outputOffset = 0;

        //length of the current base64 line
        int lineLength = 0;

        // The strict comparison leaves the last 1 to 3 bytes for the tail step below, even when
        // exactly three remain. For example, a 6-byte input encodes one triple here and the second
        // in the tail.
        while (inputOffset + 3 < inputLength)
        {
            if (bOutput != null)
            {
                Buffer.BlockCopy(bInput, inputOffset, inputTriple, 0, 3);
                EncodeBase64Triple(inputTriple, 3, bOutput, outputOffset);
            }

            inputOffset += 3;
            outputOffset += 4;
            lineLength += 4;

            // Adds the line feed once a line reaches maxLength. With 76, each full line holds 19
            // groups (57 input bytes).
            if (lineLength >= maxLength)
            {
                //CRLF                    
                if (bOutput != null)
                {
                    Buffer.BlockCopy(abFeed, 0, bOutput, outputOffset, abFeed.Length);
                }

                outputOffset += abFeed.Length;
                lineLength = 0;
            }
        }  // end of each piece of 3 bytes

        // The tail group may add one more line feed: 57 bytes at width 76 end with the feed after
        // the 76th character.
        if (inputLength > inputOffset)
        {
            // then process the left bytes
            if (bOutput != null)
            {
                // A fresh zeroed array, so the unused positions of a short tail contribute zero
                // bits.
                inputTriple = new byte[3];
                Buffer.BlockCopy(bInput, inputOffset, inputTriple, 0, inputLength - inputOffset);

                EncodeBase64Triple(inputTriple, inputLength - inputOffset, bOutput, outputOffset);
            }

            outputOffset += 4;

            lineLength += 4;
            if (lineLength >= maxLength)
            {
                //CRLF
                if (bOutput != null)
                {
                    Buffer.BlockCopy(abFeed, 0, bOutput, outputOffset, abFeed.Length);
                }

                outputOffset += abFeed.Length;

                lineLength = 0;
            }
        }

        // The total includes every line feed written, so the sizing pass and the writing pass
        // agree.
        len = outputOffset;
        return len;
    }

    /// <summary>
    /// Encodes up to three bytes as four base64 characters written at outputOffset. iSepLen is the
    /// number of real input bytes; positions beyond them become '='.
    /// </summary>
    private static void EncodeBase64Triple(byte[] bInput, int iSepLen, byte[] bOutput, int outputOffset)
    {
        // Packs the bytes most significant first into a 24-bit value.
        uint inputTriple = ((uint)bInput[0] << 16) + ((uint)bInput[1] << 8) + (uint)bInput[2];
        // Emits characters from last to first, taking the low six bits each time. For example, one
        // byte 0x4D gives "TQ==": iSepLen 1 pads positions 3 and 2.
        for (int i = 3; i >= 0; i--)
        {
            if (i - iSepLen > 0)
                bOutput[outputOffset + i] = Convert.ToByte('=');
            else
                bOutput[outputOffset + i] = Base64Alphabet[inputTriple & (uint)0x3F];
            inputTriple >>= 6;
        }        
    }

    /// <summary>
    /// Finds a content type for a file name. It tries the registry's "Content Type" value under
    /// HKEY_CLASSES_ROOT for the extension, then the static table, then falls back to
    /// "application/octet-stream". A name without a dot returns an empty string instead.
    /// </summary>
    public static string GetContentType(string strFileName)
    {
        string str = "";
        string strContentType = "";        
        // Only the part after the last dot is used, so "a.exe.config" is looked up as ".config".
        int idx = strFileName.LastIndexOf('.');
        if (idx == -1)
            return str;
        
        try
        {
            strContentType = strFileName.Substring(idx);

            // A missing registry key leaves cut null, and the exception that follows is caught, so
            // a missing key falls through to the table.
            RegistryKey cu = Registry.ClassesRoot;
            using RegistryKey cut = cu.OpenSubKey(strContentType);

            str = cut.GetValue("Content Type") as string;

            if (str == null)
                str = "";
        }
        catch (Exception)
        {
        }

        if (str.Length > 0)
            return str;

        // Case-insensitive linear search of the table, first match wins.
        int nCount = ContentTypeTable.GetLength(0);
        int i;
        for (i = 0; i < nCount; i++)
        {
            if (string.Compare(strContentType, ContentTypeTable[i, 0], true) == 0)
            {
                str = ContentTypeTable[i, 1];
                break;
            }
        }

        if (str.Length == 0)
            str = "application/octet-stream";

        return str;
    }

    //check the end of a quoted-printable line
    private static bool FixLineEnd(ref TextBuffer sb, int maxLength, ref int iLen, bool withtab)
    {
        // Prepares one quoted-printable line before a break, with iLen as the count of escaped
        // characters consumed. Returning true means sb can be emitted as is. Returning false means
        // sb was shortened and the caller must check it again. withtab marks a soft break, where a
        // '=' will follow.
        if (sb.GetLength() == 0)
        {
            iLen = 0;
            return true;
        }

        char ca = sb.CharAt(sb.GetLength() - 1);

        // A trailing space, dot or tab at a hard line end would be altered or lost in transit, so
        // it is escaped.
        if (ca == ' ' || ca == '.' || ca == 0x09)
        {
            //prevent erroneously interpreted
            if (!withtab)
            {
                // Needs room for two extra characters. For example, "abc " becomes "abc=20" with
                // iLen 4, the consumed length before escaping.
                if (sb.GetLength() <= maxLength - 2)
                {
                    string hc;
                    byte bs = Convert.ToByte(ca);
                    hc = string.Format("={0}", bs.ToString("X2"));

                    iLen = sb.GetLength();
                    sb = sb.Slice(0, sb.GetLength() - 1);
                    sb.Append(hc);
                    return true;
                }
                else
                {
                    // No room for the escape: the last character is dropped and the shorter line
                    // is checked again.
                    sb = sb.Slice(0, sb.GetLength() - 1);
                    return false;
                }
            }
            else
            {
                // Soft break: the line needs one free column for the '=' added by the caller.
                if (sb.GetLength() <= maxLength - 1)
                {
                    iLen = sb.GetLength();
                    return true;
                }
                else
                {
                    sb = sb.Slice(0, sb.GetLength() - 1);
                    return false;
                }
            }

        }
        else if (ca == '=')
        {
            // A line never ends inside an escape: a trailing '=' is removed so the escape moves
            // whole to the next line.
            sb = sb.Slice(0, sb.GetLength() - 1);
            return false;
        }


        //if previous is "=", erase it
        if (sb.GetLength() > 1)
        {
            // Likewise, a line ending with "=X" loses both characters.
            ca = sb.CharAt(sb.GetLength() - 2);

            if (ca == '=')
            {
                sb = sb.Slice(0, sb.GetLength() - 2);
                return false;
            }
        }

        // Other lines at a soft break must leave room for the '=' marker.
        if (withtab)
        {
            if (sb.GetLength() <= maxLength - 1)
            {
                iLen =  sb.GetLength();
                return true;
            }
            else
            {
                sb = sb.Slice(0, sb.GetLength() - 1);
                return false;
            }
        }

        iLen = sb.GetLength();
        return true;
    }

    //get key value of attribute    
    public static bool GetMainHeaderValue(ByteCursor input, ref string strValue)
    {
        // Returns the value before the first ';', trimmed of spaces, line breaks, tabs and
        // semicolons. For example, "text/plain; charset=utf-8" gives "text/plain". Empty input
        // returns false.
        strValue = "";
        if (input.IsEmpty())
        {
            return false;
        }

        ByteCursor idx;

        //pick the string from the starting position of the pointer        
        idx = input.IndexOf((byte)';');

        // Without a ';', the whole input is the value.
        if (idx == null)
        {
            strValue = input.ToString();
        }
        else
        {
            strValue = input.ToString(ByteCursor.Distance(idx, input));
        }

        strValue = strValue.Trim(" \r\n\t;".ToCharArray());
        return true;
    }

    //get key value of attribute
    // input = "Content-Disposition: attachment; filename=\"abc 中文.txt\""
    public static bool GetParameterValue(ByteCursor input, string strKey, ref string strValue)
    {
        // Only text after a ';' is searched, so the leading main value is never treated as a
        // parameter. For example, "text/plain; charset=utf-8; format=flowed" with key "format"
        // gives "flowed".
        strValue = "";
        if (input.IsEmpty() || strKey.Length == 0)
        {
            return false;
        }

        ByteCursor idx;

        // Works on a copy so the caller's cursor is not moved.
        ByteCursor cursor = input.Copy();

        if (cursor.Length == 0)
            return false;

        while (true)
        {
            //each parameter follows a ';'
            idx = cursor.IndexOf((byte)';');
            // Having no further ';' ends the search without a match.
            if (idx == null)
            {
                break;
            }

            cursor = idx;

            // Skips the ';' and any whitespace or line breaks before the parameter name.
            while (cursor.Value == ' ' || cursor.Value == ';' || cursor.Value == '\t' || cursor.Value == '\r' || cursor.Value == '\n')
            {
                cursor = ByteCursor.Next(cursor);
            }

            if (cursor.IsEnd)
                return false;

            // The key is compared over its own length only. Key "file" against "filename=x"
            // matches those four bytes, but the next byte is 'n' rather than '=', so scanning
            // continues at the next ';'.
            if (ByteCursor.CompareBytes(cursor, strKey, strKey.Length) == 0)
            {
                cursor = ByteCursor.Advance(cursor, strKey.Length);

                while (cursor.Value == ' ' || cursor.Value == '\r' || cursor.Value == '\n' || cursor.Value == '\t')
                {
                    cursor = ByteCursor.Next(cursor);
                }

                if (cursor.IsEnd)
                    break;

                // Whitespace is allowed on both sides of '='. A key followed by '=' and nothing
                // else returns true with an empty value.
                if (cursor.Value == '=')
                {
                    cursor = ByteCursor.Next(cursor);

                    while (cursor.Value == ' ' || cursor.Value == '\r' || cursor.Value == '\n' || cursor.Value == '\t')
                    {
                        cursor = ByteCursor.Next(cursor);
                    }

                    if (cursor.IsEnd)
                        return true;

                    // Unquoted values end at the next ';'; a value starting with '"' ends at the
                    // closing quote, so it may contain ';'.
                    byte endChar = (byte)';';
                    if (cursor.Value == '\"')
                    {
                        cursor = ByteCursor.Next(cursor);
                        endChar = (byte)'\"';
                    }

                    idx = cursor.IndexOf(endChar);

                    if (idx == null)
                    {
                        strValue = cursor.ToString();
                    }
                    else
                    {
                        strValue = cursor.ToString(ByteCursor.Distance(idx, cursor));
                    }

                    // Any leftover quotes, semicolons and whitespace are trimmed from the ends.
                    strValue = strValue.Trim(" \r\n\t;\"".ToCharArray());

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the header at position iSepNo, counting from 0, among lines of the form "Name:
    /// value". Lines starting with space or tab are continuations and are not counted. A blank line
    /// (CRLF) ends the header block and returns false. iNextOffset is set relative to input.
    /// </summary>
    public static bool ReadHeaderByIndex(ByteCursor input, ref string strKey, ref string strValue, int iSepNo, ref int iNextOffset)
    {
        ByteCursor idx;

        int row = 0;

        // Works on a copy of the input cursor.
        ByteCursor cursor = input.Copy();
        bool first = true;

        strValue = "";
        strKey = "";

        if (cursor.IsEmpty())
        {
            return false;
        }

        if (cursor.Length == 0)
        {
            return false;
        }

        while (true)
        {            
            // After the first pass, each iteration moves to the next LF; without one, the header
            // is not found.
            if (!first)
            {
                if (cursor.IsEnd)
                    return false;

                cursor = cursor.IndexOf((byte)'\n');

                if (cursor == null)
                    return false;
            }

            first = false;

            if(cursor.Value == '\n')
            {
                //jump to next line                
                cursor = ByteCursor.Next(cursor);

                // Folded continuation lines are skipped without counting.
                if(cursor.Value == ' ')
                {
                    continue;
                }
                else if(cursor.Value == '\t')
                {
                    continue;
                }
                else if(ByteCursor.CompareBytes(cursor, "\r\n", "\r\n".Length) == 0)
                {
                    return false;
                }
            }

            // The key is everything from the line start up to the ':' found by the forward search.
            idx = cursor.IndexOf((byte)':');
            if (idx == null)
            {
                cursor = ByteCursor.Next(cursor);
            }
            else
            {
                //get the item key:                
                strKey = cursor.ToString(ByteCursor.Distance(idx, cursor));

                cursor = idx.Copy();
                if (cursor.Value == ':')
                {                    
                    cursor = ByteCursor.Next(cursor);

                    // Stops at the iSepNo-th name found; earlier names only advance the row count.
                    if (row == iSepNo)
                    {
                        break;
                    }

                    row++;
                }
            }
        }

        // The value runs from just after the colon through every following line that starts with
        // space or tab.
        ByteCursor lineStart = cursor.Copy();

        while (true)
        {
            // A line whose successor starts with anything other than whitespace ends the value;
            // the raw value then includes that line's line break.
            ByteCursor nextLine = lineStart.IndexOf((byte)'\n');
            if (nextLine == null)
            {
                break;
            }

            nextLine = ByteCursor.Next(nextLine);

            //header value, action for multi line state
            if (nextLine.Value != ' ' && nextLine.Value != '\t')
            {
                strValue = cursor.ToString(ByteCursor.Distance(nextLine, cursor));
                break;
            }

            lineStart = nextLine.Copy();
        }

        // With no further line break, the value extends to the end of the input.
        if (strValue.Length == 0)
        {
            strValue = cursor.ToString();
        }

        //next item
        iNextOffset = ByteCursor.Distance(cursor, input) + strValue.Length;

        // Trimming happens after iNextOffset is computed, so the offset covers the raw value and
        // its line break.
        strKey = strKey.Trim("\r\n\t ".ToCharArray());
        strValue = strValue.Trim("\r\n\t ".ToCharArray());

        return true;
    }

    /// <summary>
    /// Finds the first header named strFirst. It reads the folded value into strValue, sets iOffset
    /// to the cursor's Offset at the name, and sets iNextOffset as a distance from input to just
    /// past the raw value. A blank line ends the search with false.
    /// </summary>
    public static bool ReadHeaderByName(ByteCursor input, string strFirst, ref string strValue, ref int iOffset, ref int iNextOffset)
    {
        ByteCursor cursor = input.Copy();
        bool first = true;

        strValue = "";
        // An empty name or empty input never matches.
        if (strFirst.Length == 0)
            return false;

        if (cursor.IsEmpty())
        {
            return false;
        }

        while (true)
        {            
            if (!first)
            {
                if (cursor.IsEnd)
                    return false;

                // Moves to the start of the next line; running out of lines ends the search.
                cursor = cursor.NextLine(); //'\n'

                if (cursor == null)
                    return false;

                // Continuation lines cannot start a header.
                if (cursor.Value == ' ')
                {
                    continue;
                }
                else if (cursor.Value == '\t')
                {
                    continue;
                }
                else if (cursor.Value == '\r' || cursor.Value == '\n')
                {
                    // A line beginning with CR or LF is the blank line that ends the header block.
                    return false;
                }
            }

            first = false;

            // Compared over the name's length, then a ':' must follow directly. "Subject"
            // therefore does not match "Subject2:" or "Subject :".
            if (ByteCursor.CompareBytes(cursor, strFirst, strFirst.Length) == 0)
            {
                // Records the offset where the name starts, even if the ':' test then fails and
                // the search goes on.
                iOffset = cursor.Offset;

                cursor = ByteCursor.Advance(cursor, strFirst.Length);
                if (cursor.Value == ':')
                {
                    break;
                }
            }
        }

        // Skips the ':'; the value starts immediately after it.
        cursor = ByteCursor.Next(cursor);

        ByteCursor lineStart = cursor.Copy();

        while (true)
        {
            // Extends the value over folded lines until a line that does not start with space or
            // tab.
            ByteCursor nextLine = lineStart.NextLine();
            if (nextLine == null)
            {
                break;
            }

            //address value, action for multi line state
            if (nextLine.Value != ' ' && nextLine.Value != '\t')
            {
                // The raw value includes the line break that ends it.
                strValue = cursor.ToString(ByteCursor.Distance(nextLine, cursor));
                break;
            }

            lineStart = nextLine.Copy();
        }

        if (strValue.Length == 0)
        {
            strValue = cursor.ToString();
        }

        //next item
        iNextOffset = ByteCursor.Distance(cursor, input) + strValue.Length;

        // Only the returned value is trimmed; iNextOffset still counts the raw length.
        strValue = strValue.Trim("\r\n \t".ToCharArray());
        return true;
    }

    // QuotedPrintable Encoding                
    public static string EncodeQuotedPrintable(byte[] bInput, int iMaxLength, string lineFeed, QuotedPrintableEncodingType qpt)
    {
        // Encodes bytes as quoted-printable in two phases. First each byte is escaped as needed
        // into escapedText. Then, except in header mode, the text is wrapped into lines of at most
        // iMaxLength characters, with "=" + lineFeed marking soft breaks. Empty input returns an
        // empty string.
        if (bInput.Length == 0)
            return "";

        // A null line feed means CRLF.
        string fd = lineFeed == null ? "\r\n" : lineFeed;

        // Line limits below 10 are raised to 10.
        if (iMaxLength < 10)
            iMaxLength = 10;

        int iLength = bInput.Length;

        int i = 0;

        TextBuffer escapedText = new TextBuffer();

        // Room for the worst case, where every byte becomes a three-character escape.
        escapedText.EnsureCapacity(iLength * 3);
        for (; i < iLength; i++)
        {
            string escape = "";
            byte b = bInput[i];
            // Escaped as =XX: '=', bytes above 126, control bytes other than CR, LF and tab, and a
            // '.' that is the final byte. For example, 0xE9 becomes "=E9".
            if (b == '=' || b > 126 || (i == iLength - 1 && b == '.') || (b < 32 && b != 13 && b != 10 && b != 9 && b != 32))
            {
                escape = string.Format("={0}", b.ToString("X2"));

                escapedText.Append(escape);
                continue;
            }
            else if ((b == '?' || b == '_') && qpt == QuotedPrintableEncodingType.EncodingHeader)
            {
                // In header mode '?' and '_' are escaped because they are syntax inside an encoded
                // word.
                escape = string.Format("={0}", b.ToString("X2"));

                escapedText.Append(escape);
                continue;
            }
            else if (b == (byte)'\r' || b == '\n')
            {
                // For a CR or LF that is neither first nor last and is followed by '.', the line
                // break byte is kept and the dot becomes "=2E", so no line starts with a bare dot.
                if (i > 0 && (i < iLength - 1))
                {
                    //"\r\n.", break the dot, RFC 2821 (4.5.2. Transparency)
                    if (bInput[i + 1] == (byte)'.')
                    {
                        escapedText.Append(bInput[i]);
                        i++;
                        escape = string.Format("={0}", bInput[i].ToString("X2"));
                        escapedText.Append(escape);
                        continue;
                    }

                    escapedText.Append(bInput[i]);
                    continue;

                }
            }

            // CR or LF in first or last position, and all ordinary bytes, are copied unchanged.
            escapedText.Append(bInput[i]);
        }

        // Header mode returns the escaped text unwrapped; EncodeHeader puts it into a single
        // encoded word.
        if (qpt == QuotedPrintableEncodingType.EncodingHeader)
            return escapedText.Substring(0);

        // lineChars holds the candidate for the current line; wrappedText collects the result.
        TextBuffer lineChars = new TextBuffer();
        TextBuffer wrappedText = new TextBuffer();

        lineChars.EnsureCapacity(iMaxLength + fd.Length + 1);

        // iRemain counts escaped characters not yet placed and index is where the next line
        // starts. Both advance together after each emitted line.
        int iRemain = escapedText.GetLength();
        int index = 0;

        int iRemainTemp = iRemain;

        int lineFeedLength = fd.Length;

        // Each pass emits one output line, or prepares to emit one.
        while (iRemain > 0)
        {
            lineChars.Clear();
            iRemainTemp = escapedText.GetLength() - index;
            // Takes a full window when at least iMaxLength characters remain, otherwise the rest.
            int iTemp = (iRemain >= iMaxLength) ? iMaxLength : iRemainTemp;



            // A line that would start with '.' gets it replaced by "=2E" in place, and the window
            // is taken again.
            if (escapedText.ByteAt(index) == '.')
            {
                escapedText.RemoveRange(index, 1);
                escapedText.Insert(index, "=2E");

                iRemain += 2;

                continue;
            }
            else
            {
                // Candidate line taken from the escaped text at index.
                lineChars.Append(escapedText.Substring(index, iTemp));
            }

            // A remainder shorter than a line is appended as the last line.
            if (lineChars.GetLength() < iMaxLength)
            {
                wrappedText.Append(escapedText.Substring(index));
                lineChars.Clear();
            }

            // The output ends with a line feed unless the text already ends in LF. For example, 80
            // 'a' bytes at limit 76 give 75 'a' + "=" + CRLF, then "aaaaa" + CRLF.
            if (lineChars.GetLength() == 0)
            {
                // Avoids adding a second line end after text that already ends with one.
                if (wrappedText.GetLength() >= 2 && wrappedText.CharAt(wrappedText.GetLength() - 1) == '\n')
                {
                    break;
                }

                wrappedText.Append(fd);
                break;
            }

            // The inner loop keeps shortening lineChars, through FixLineEnd or by dropping
            // characters, until the line can be emitted; each exit is a break.
            bool clean = true;

            do
            {
                string s = lineChars.ToString();

                #region to find a chars sequence having a length of the size
                //1. find the "\r\n" will be at the head of the array

                int iPos;
                // A CR in the window marks a hard line end inside it.
                iPos = lineChars.IndexOf('\r');
                // the last character is '\r'

                if (iPos == lineFeedLength + iMaxLength - 1 && lineChars.ByteAt(iPos) == '\r')
                {
                    //skip it
                    lineChars.RemoveRange(iPos, 1);
                    // A CR in the final column is removed and the window is treated as having no
                    // line end.
                    iPos = -1;
                }
                //normal line
                if (iPos == -1)
                {
                    //the string length must be no more than maxlength - 1, the clrf has been counted
                    if (lineChars.GetLength() == lineFeedLength + iMaxLength)
                    {
                        // Keeps the line within iMaxLength when the window includes line-feed
                        // characters.
                        lineChars = lineChars.Slice(0, lineChars.GetLength() - lineFeedLength);
                    }

                    //2. search back to find the first " "
                    int iPos2 = lineChars.LastIndexOf(' ');

                    // No space to break after: the line is cut at its end, with FixLineEnd making
                    // room for the soft-break '='.
                    if (iPos2 == -1)
                    {
                        //no space in the line, check the end of the line
                        if (!FixLineEnd(ref lineChars, iMaxLength, ref iTemp, true))
                        {
                            // FixLineEnd shortened the line; the check runs again on the shorter
                            // text.
                            continue;
                        }

                        // Soft break: the '=' tells the decoder to join this line with the next.
                        wrappedText.Append(lineChars.Substring(0));
                        wrappedText.Append("=");
                        wrappedText.Append(fd);

                        // iTemp was set by FixLineEnd to the number of characters this line
                        // consumed.
                        iRemain -= iTemp;
                        index += iTemp;

                        break;
                    }
                    else
                    {
                        // Breaks just after the last space so the space stays on this line.
                        lineChars = lineChars.Slice(0, iPos2 + 1);

                        // The line plus its '=' must fit in iMaxLength, so a full-width candidate
                        // loses its last character and is checked again.
                        if (lineChars.GetLength() >= iMaxLength)
                        {
                            //drop the last " "
                            lineChars = lineChars.Slice(0, lineChars.GetLength() - 1);
                            continue;
                        }

                        //concatenate
                        wrappedText.Append(lineChars.Substring(0));
                        wrappedText.Append("=");
                        wrappedText.Append(fd);

                        // Consumes exactly the characters written before the '='.
                        iRemain -= lineChars.GetLength();
                        index += lineChars.GetLength();

                        break;
                    }
                }

                // A line break at the start of the window: the configured line feed is written,
                // and lineFeed.Length input characters are consumed as the original line end.
                if (iPos == 0)
                {
                    // Blank line: only the line feed is written.
                    wrappedText.Append(fd);
                    iRemain -= lineFeedLength;
                    index += lineFeedLength;
                    break;
                }


                // Hard line end inside the window: the text before the CR becomes the line, and
                // FixLineEnd escapes a trailing space, dot or tab.
                lineChars = lineChars.Slice(0, iPos);

                // On success the line ends with the real line feed, not a soft break.
                if (FixLineEnd(ref lineChars, iMaxLength, ref iTemp, false))
                {
                    wrappedText.Append(lineChars.Substring(0));
                    wrappedText.Append(fd);

                    // Consumes the line text and the line break that followed it.
                    iRemain -= iTemp + lineFeedLength;
                    index += iTemp + lineFeedLength;
                    break;
                }

                #endregion
            } while (clean);

        }
        // Clears the temporary buffers before returning the wrapped text.
        lineChars.Clear();
        escapedText.Clear();

        return wrappedText.Substring(0);
    }

    /// <summary>
    /// Charset used when none is given: always "utf-8".
    /// </summary>
    public static string GetDefaultCharset()
    {        
        return "utf-8";
    }

    /// <summary>
    /// Looks up the charset name for a code page in CharsetTable, returning "utf-8" when no row
    /// matches. For example, 1252 gives "windows-1252".
    /// </summary>
    public static string GetCharsetByCodePage(int codePage)
    {
        //convert code page to name
        int i;
        int count = CharsetTable.GetLength(0);
        string charsetName = "utf-8";

        // Scans from the top and stops at the first row whose code page, parsed from its decimal
        // text on each call, equals the argument.
        for (i = 0; i < count; i++)
        {
            if (codePage == int.Parse(CharsetTable[i, 1]))
            {
                charsetName = CharsetTable[i, 0];
                break;
            }
        }        

        return charsetName;
    }

#endregion

}

}
