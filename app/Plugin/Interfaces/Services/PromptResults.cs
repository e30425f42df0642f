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

    /// <summary>Answer to a colour prompt. The colour is kept as ARGB bytes (no WPF type in a field).</summary>
    public class ColorPromptResults
    {
        private readonly byte[] argb;

        public ColorPromptResults(PromptResult result, System.Windows.Media.Color color)
        {
            Result = result;
            argb = new[] { color.A, color.R, color.G, color.B };
        }

        public PromptResult Result { get; private set; }

        public System.Windows.Media.Color Color
        {
            get { return System.Windows.Media.Color.FromArgb(argb[0], argb[1], argb[2], argb[3]); }
        }
    }
}
