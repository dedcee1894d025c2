/*
 * Reports whether an output check passed, and instances can only be created through the two
 * factories. A valid result carries RecorderType.None and a null Path, while an invalid one
 * carries the file type and path that failed.
 */
namespace CommonHelpers.Models
{
    public struct OutputValidationResult
    {
        public bool Valid { get; private set; }
        public RecorderType FileType { get; private set; }
        public string Path { get; private set; }

        private OutputValidationResult(bool valid, RecorderType fileType, string path)
        {
            Valid = valid;
            FileType = fileType;
            Path = path;
        }

        public static OutputValidationResult MakeInvalid(RecorderType fileType, string path)
        {
            return new OutputValidationResult(false, fileType, path);
        }

        public static OutputValidationResult MakeValid()
        {
            return new OutputValidationResult(true, RecorderType.None, null);
        }
    }
}
