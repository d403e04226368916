/*
 * Two file helpers: one builds a path inside a folder under the user's roaming AppData, the other
 * overwrites a text file as UTF-8.
 */
using System;
using System.IO;
using System.Text;

namespace AutoXSetup.Until
{
    public static class Utils
    {
        /// <summary>
        /// 用户目录(AppData)下 folderName 文件夹中的 fileName 路径，文件夹不存在时创建
        /// </summary>
        public static string CreateUserRoleFilePath(string fileName, string folderName)
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folderName);
            // CreateDirectory does nothing when the folder already exists, and it creates every
            // missing level of a nested folderName.
            Directory.CreateDirectory(folderPath);
            return Path.Combine(folderPath, fileName);
        }

        /// <summary>
        /// 覆盖写入文本(UTF-8)
        /// </summary>
        public static void TxtFileOverwrite(string filePath, string content)
        {
            // Encoding.UTF8 writes a byte order mark, unlike the WriteAllText overload that takes
            // no encoding.
            File.WriteAllText(filePath, content, Encoding.UTF8);
        }
    }
}
