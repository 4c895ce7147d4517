// Stand-in for the Windows API Code Pack shell extension framework (Microsoft.WindowsAPICodePack.Shell and
// Microsoft.WindowsAPICodePack.ShellExtensions): only the members that the .xap handler and thumbnail provider use.
// Explorer, which loads the handlers through COM and calls them, is not rebuilt.
using System;
using System.Drawing;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// A shell item, known by its parsing name (a file system path for files).
    /// </summary>
    public class ShellObject
    {
        private ShellObject(string parsingName)
        {
            ParsingName = parsingName;
        }

        public string ParsingName { get; private set; }

        public static ShellObject FromParsingName(string parsingName)
        {
            return new ShellObject(Path.GetFullPath(parsingName));
        }
    }
}

namespace Microsoft.WindowsAPICodePack.ShellExtensions
{
    using Microsoft.WindowsAPICodePack.Shell;

    /// <summary>
    /// Base of a preview handler that shows a WPF control in the preview pane.
    /// </summary>
    public abstract class WpfPreviewHandler
    {
        public System.Windows.Controls.UserControl Control { get; protected set; }
    }

    /// <summary>
    /// Base of a thumbnail provider; the shell asks it for a bitmap through one of the IThumbnailFrom interfaces.
    /// </summary>
    public abstract class ThumbnailProvider
    {
    }

    public interface IPreviewFromStream
    {
        void Load(Stream stream);
    }

    public interface IPreviewFromFile
    {
        void Load(FileInfo info);
    }

    public interface IPreviewFromShellObject
    {
        void Load(ShellObject shellObject);
    }

    public interface IThumbnailFromStream
    {
        Bitmap ConstructBitmap(Stream stream, int sideSize);
    }

    public interface IThumbnailFromFile
    {
        Bitmap ConstructBitmap(FileInfo info, int sideSize);
    }

    public interface IThumbnailFromShellObject
    {
        Bitmap ConstructBitmap(ShellObject shellObject, int sideSize);
    }

    /// <summary>
    /// The frame the shell draws around a thumbnail.
    /// </summary>
    public enum ThumbnailAdornment
    {
        DropShadow = 1
    }

    /// <summary>
    /// Registers a preview handler for a file extension, hosted in the given application id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class PreviewHandlerAttribute : Attribute
    {
        public PreviewHandlerAttribute(string name, string extensions, string appId)
        {
            Name = name;
            Extensions = extensions;
            AppId = appId;
        }

        public string Name { get; private set; }
        public string Extensions { get; private set; }
        public string AppId { get; private set; }
    }

    /// <summary>
    /// Registers a thumbnail provider for a file extension.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ThumbnailProviderAttribute : Attribute
    {
        public ThumbnailProviderAttribute(string name, string extensions)
        {
            Name = name;
            Extensions = extensions;
        }

        public string Name { get; private set; }
        public string Extensions { get; private set; }
        public ThumbnailAdornment ThumbnailAdornment { get; set; }
        public string TypeOverlay { get; set; }
    }
}
