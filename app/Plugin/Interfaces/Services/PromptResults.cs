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
            : this(result, (uint)Project.Argb.FromColor(color))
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
            get { return Project.Argb.ToColor((int)Argb); }
        }
    }
}
