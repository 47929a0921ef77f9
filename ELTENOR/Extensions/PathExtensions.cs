using System.IO;
using System.Text.RegularExpressions;

namespace ELTENOR.Extensions
{
    public static class PathExtensions
    {
        public static string GetNextUsableFileName(this string filePath)
        {
            if (!File.Exists(filePath))
                return filePath;

            var dir = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var fileExt = Path.GetExtension(filePath);
            var i = 0;

            // check if name already has "(x)" as part of its name
            var regex = new Regex(@"\(([0-9]+)\)$");
            var match = regex.Match(fileName);
            if (match.Success)
            {
                // We do have "(x)" => strip it and start the series of candidates with this number
                var xs = match.Groups[1].Captures[0].Value;
                i = int.Parse(xs);
                fileName = fileName.Remove(match.Index).TrimEnd();
            }

            // loop endlessly over index, exit when no such path could be found
            while (true)
            {
                // Increase i...
                i++;
                filePath = Path.Combine(dir,
                    string.Format("{0}{1}({2}){3}", fileName, " ", i, fileExt));

                if (!File.Exists(filePath))
                    return filePath;
            }
        }
    }
}
