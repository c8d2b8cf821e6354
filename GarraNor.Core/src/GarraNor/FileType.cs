/*
 * Describes known file kinds by extension: a FileType pairs a dotted lower-case extension with a
 * Category value and a relative icon path, and FileTypes supplies each known kind as a static
 * property. Each getter builds its FileType from a literal extension, a Category member and one of
 * the shared private icon path fields. Adding a kind takes one getter and, if it needs a new icon,
 * one path field. Nothing is cached, so every read allocates a fresh object. This code keeps no
 * table over the getters, so finding the type for an extension means comparing against each
 * getter's fileExtension.
 */
namespace GarraNor
{
    /// <summary>
    /// Maps one extension to a category and an icon. The private setters are called only from the
    /// constructor, so instances do not change.
    /// </summary>
    public class FileType
    {
        /// <summary>
        /// Written only by setFileExtension, which only the constructor calls.
        /// </summary>
        string _fileExtension;
        /// <summary>
        /// Holds the leading dot in lower case. Path.GetExtension keeps the case, so ".JPG" has to
        /// be lowered before it matches ".jpg".
        /// </summary>
        public string fileExtension
        {
            get { return _fileExtension; }
        }
        /// <summary>
        /// Stores the value as given, with no lower-casing and no dot check, so the constructor's
        /// caller must already pass the form the fileExtension doc describes.
        /// </summary>
        private void setFileExtension(string val)
        {
            _fileExtension = val;
        }
        
        /// <summary>
        /// The getters in FileTypes use five values here: Document, Image, Music, Video and Other.
        /// </summary>
        Category _category;
        public Category category
        {
            get { return _category; }
        }
        private void setCategory(Category val)
        {
            _category = val;
        }

        /// <summary>
        /// Kept exactly as passed and never checked against the disk here, so a wrong path shows up
        /// only where the icon is loaded.
        /// </summary>
        string _fileTypeIconPath;
        public string fileTypeIconPath
        {
            get { return _fileTypeIconPath; }
        }
        private void setFileTypeIconPath(string val)
        {
            _fileTypeIconPath = val;
        }

        /// <summary>
        /// Each setter writes a separate field, so the call order does not matter. No setter
        /// validates, so a null argument is stored as null.
        /// </summary>
        public FileType(string fileExtension, Category category, string fileTypeIconPath)
        {
            setFileExtension(fileExtension);
            setCategory(category);
            setFileTypeIconPath(fileTypeIconPath);
        }
    }

    /// <summary>
    /// Every property returns a new FileType, so compare by fileExtension or category, not by
    /// reference.
    /// </summary>
    public sealed class FileTypes
    {
        /// <summary>
        /// Every member is static, so an instance made here carries no state.
        /// </summary>
        public FileTypes() { }
        
        #region Paths

        /// <summary>
        /// Icon paths are relative and use backslashes. Several types share one icon, and the icon
        /// groups do not follow the categories.
        /// </summary>
        private static string documentPath = @"SkyDriveLocal\DefaultFolders\Office\small.png";
        /// <summary>
        /// These path fields are static but not readonly, so assigning one would change the icon of
        /// every getter that reads it from then on.
        /// </summary>
        private static string videoPath = @"SkyDriveLocal\DefaultFolders\Film video\small.png";
        private static string musicPath = @"SkyDriveLocal\DefaultFolders\Music\small.png";
        /// <summary>
        /// Several kinds get their own icon field even where they share a category. For example,
        /// .exe and .dll are both Other but read exePath and dllPath.
        /// </summary>
        private static string dllPath = @"SkyDriveLocal\DefaultFolders\Muted grey\small.png";
        private static string exePath = @"SkyDriveLocal\DefaultFolders\Powder blue\small.png";
        private static string pdfPath = @"SkyDriveLocal\DefaultFolders\Lime green\small.png";
        private static string zipPath = @"SkyDriveLocal\DefaultFolders\Tangerine\small.png";
        private static string htmlPath = @"SkyDriveLocal\DefaultFolders\Default folder\small.png";
        private static string xlsPath = @"SkyDriveLocal\DefaultFolders\Orange\small.png";
        private static string pptPath = @"SkyDriveLocal\DefaultFolders\Red\small.png";
        private static string imagePath = @"SkyDriveLocal\DefaultFolders\Picture\small.png";        
        #endregion
        // Documents office
        public static FileType Doc
        {
            // Plain documents (.doc, .docx, .txt) share documentPath under Document.
            get { return new FileType(".doc", Category.Document, documentPath); }
        }
        public static FileType Docx
        {
            get { return new FileType(".docx", Category.Document, documentPath); }
        }
        public static FileType Txt
        {
            get { return new FileType(".txt", Category.Document, documentPath); }
        }
        // Excel
        public static FileType Xls
        {
            // Spreadsheet types, .csv included, share the xls icon but stay in the Document
            // category.
            get { return new FileType(".xls", Category.Document, xlsPath); }
        }
        public static FileType Xlsx
        {
            get { return new FileType(".xlsx", Category.Document, xlsPath); }
        }
        public static FileType Csv
        {
            get { return new FileType(".csv", Category.Document, xlsPath); }
        }
        // Power point
        public static FileType Ppt
        {
            // Presentation types stay in Document and read pptPath, as .ppt and .pptx.
            get { return new FileType(".ppt", Category.Document, pptPath); }
        }
        public static FileType Pptx
        {
            get { return new FileType(".pptx", Category.Document, pptPath); }
        }
        // Acrobat reader
        public static FileType Pdf
        {
            // PDF is a Document but has its own icon.
            get { return new FileType(".pdf", Category.Document, pdfPath); }
        }
        // Image
        public static FileType Jpg
        {
            // All image types share one icon.
            get { return new FileType(".jpg", Category.Image, imagePath); }
        }
        /// <summary>
        /// Extensions are whole strings, so ".jpeg" never equals ".jpg", and both spellings need
        /// their own entry.
        /// </summary>
        public static FileType Jpeg
        {
            get { return new FileType(".jpeg", Category.Image, imagePath); }
        }
        public static FileType Png
        {
            get { return new FileType(".png", Category.Image, imagePath); }
        }
        public static FileType Gif
        {
            get { return new FileType(".gif", Category.Image, imagePath); }
        }
        public static FileType Bmp
        {
            get { return new FileType(".bmp", Category.Image, imagePath); }
        }
        // OTHER
        public static FileType Exe
        {
            // Executables and scripts fall under Other; .dll below gets a separate icon.
            get { return new FileType(".exe", Category.Other, exePath); }
        }
        /// <summary>
        /// .jar, .bat and .app read exePath like .exe, so all four show one icon.
        /// </summary>
        public static FileType Jar
        {
            get { return new FileType(".jar", Category.Other, exePath); }
        }
        public static FileType Bat
        {
            get { return new FileType(".bat", Category.Other, exePath); }
        }
        public static FileType App
        {
            get { return new FileType(".app", Category.Other, exePath); }
        }

        public static FileType Dll
        {
            get { return new FileType(".dll", Category.Other, dllPath); }
        }
        // Music
        public static FileType Mp3
        {
            // Every music getter pairs Category.Music with musicPath. Only the extension string
            // differs between them.
            get { return new FileType(".mp3", Category.Music, musicPath); }
        }
        public static FileType Wma
        {
            get { return new FileType(".wma", Category.Music, musicPath); }
        }
        public static FileType Mid
        {
            get { return new FileType(".mid", Category.Music, musicPath); }
        }
        public static FileType Aac
        {
            get { return new FileType(".aac", Category.Music, musicPath); }
        }
        /// <summary>
        /// .ra is Music here, while .rm further down is Video.
        /// </summary>
        public static FileType Ra
        {
            get { return new FileType(".ra", Category.Music, musicPath); }
        }
        public static FileType Wav
        {
            get { return new FileType(".wav", Category.Music, musicPath); }
        }
        // Video
        public static FileType ThreeGP
        {
            // The property is named ThreeGP because a C# identifier cannot start with a digit. The
            // extension it matches is ".3gp".
            get { return new FileType(".3gp", Category.Video, videoPath); }
        }
        public static FileType Asf
        {
            get { return new FileType(".asf", Category.Video, videoPath); }
        }
        public static FileType Flv
        {
            get { return new FileType(".flv", Category.Video, videoPath); }
        }
        public static FileType Mov
        {
            get { return new FileType(".mov", Category.Video, videoPath); }
        }
        public static FileType Mp4
        {
            get { return new FileType(".mp4", Category.Video, videoPath); }
        }
        public static FileType Mpg
        {
            get { return new FileType(".mpg", Category.Video, videoPath); }
        }
        /// <summary>
        /// .mpg and .mpeg are separate entries for the same reason as .jpg and .jpeg.
        /// </summary>
        public static FileType Mpeg
        {
            get { return new FileType(".mpeg", Category.Video, videoPath); }
        }
        public static FileType Rm
        {
            get { return new FileType(".rm", Category.Video, videoPath); }
        }
        /// <summary>
        /// .swf is classed as Video.
        /// </summary>
        public static FileType Swf
        {
            get { return new FileType(".swf", Category.Video, videoPath); }
        }
        public static FileType Wmv
        {
            get { return new FileType(".wmv", Category.Video, videoPath); }
        }
        public static FileType Avi
        {
            get { return new FileType(".avi", Category.Video, videoPath); }
        }        
        // ZIP
        public static FileType Zip
        {
            // Archive types fall under Other, like executables and web files, but read zipPath, so
            // they show a different icon within that category.
            get { return new FileType(".zip", Category.Other, zipPath); }
        }
        public static FileType SevenZ
        {
            // Named SevenZ because an identifier cannot start with a digit. It matches ".7z".
            get { return new FileType(".7z", Category.Other, zipPath); }
        }
        public static FileType Rar
        {
            get { return new FileType(".rar", Category.Other, zipPath); }
        }
        public static FileType Gz
        {
            get { return new FileType(".gz", Category.Other, zipPath); }
        }
        /// <summary>
        /// Matches ".tar" only. Path.GetExtension("a.tar.gz") returns ".gz", which Gz matches.
        /// </summary>
        public static FileType TarGz
        {
            get { return new FileType(".tar", Category.Other, zipPath); }
        }
        // Web
        public static FileType Html
        {
            // Web page and server script types are Other with htmlPath. Both .html and .htm are
            // listed because each is a distinct extension string.
            get { return new FileType(".html", Category.Other, htmlPath); }
        }
        public static FileType Htm
        {
            get { return new FileType(".htm", Category.Other, htmlPath); }
        }
        public static FileType Asp
        {
            get { return new FileType(".asp", Category.Other, htmlPath); }
        }
        public static FileType Aspx
        {
            get { return new FileType(".aspx", Category.Other, htmlPath); }
        }
        public static FileType Jsp
        {
            get { return new FileType(".jsp", Category.Other, htmlPath); }
        }
        /// <summary>
        /// .php is the last getter. An extension missing from this list, such as ".js", matches no
        /// FileType.
        /// </summary>
        public static FileType Php
        {
            get { return new FileType(".php", Category.Other, htmlPath); }
        }
    }
}
