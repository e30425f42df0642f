namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>Answer to a string prompt.</summary>
    public class StringPromptResults
    {
        public StringPromptResults(PromptResult result, string value)
        {
            Result = result;
            Value = value;
        }

        public PromptResult Result { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>Answer to an open or save file prompt.</summary>
    public class FilePromptResults
    {
        public FilePromptResults(PromptResult result, string selectedFilename, int selectedFilterIndex)
        {
            Result = result;
            SelectedFilename = selectedFilename;
            SelectedFilterIndex = selectedFilterIndex;
        }

        public PromptResult Result { get; private set; }
        public string SelectedFilename { get; private set; }
        public int SelectedFilterIndex { get; private set; }
    }

    /// <summary>Answer to a directory prompt.</summary>
    public class DirectoryPromptResults
    {
        public DirectoryPromptResults(PromptResult result, string selectedPath)
        {
            Result = result;
            SelectedPath = selectedPath;
        }

        public PromptResult Result { get; private set; }
        public string SelectedPath { get; private set; }
    }

    /// <summary>Answer to a colour prompt. The colour is kept as ARGB (no WPF type in a field).</summary>
    public class ColorPromptResults
    {
        public ColorPromptResults(PromptResult result, System.Windows.Media.Color color)
            : this(result, (uint)(color.A << 24 | color.R << 16 | color.G << 8 | color.B))
        {
        }

        public ColorPromptResults(PromptResult result, uint argb)
        {
            Result = result;
            Argb = argb;
        }

        public PromptResult Result { get; private set; }

        /// <summary>The colour as 0xAARRGGBB.</summary>
        public uint Argb { get; private set; }

        public System.Windows.Media.Color Color
        {
            get { return System.Windows.Media.Color.FromArgb((byte)(Argb >> 24), (byte)(Argb >> 16), (byte)(Argb >> 8), (byte)Argb); }
        }
    }
}
