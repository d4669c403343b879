// Stand-in for the controller library's file system: a controller path that starts with a volume
// (NAME$) stands for the folder NAME in the controller folder; any other path is taken as it is.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DRAVEVIO.Robotics.Dcl
{
    public enum FileType { File, Directory }

    public class DclFileInfo
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public FileType Type { get; internal set; }
    }

    public class FileSystem : IDisposable
    {
        private readonly string _url = DclBase.ControllerUrl;

        public FileSystem()
        {
            CurrentDirectory = _url;
        }

        public string CurrentDirectory { get; set; }

        public void GetFileUsingPath(string controllerPath, string localPath)
        {
            File.Copy(ConvertFilePath(controllerPath), localPath, true);
        }

        public string ConvertFilePath(string controllerPath)
        {
            string path = Local(controllerPath);
            if (!File.Exists(path))
                throw new GeneralException(GeneralException.E_FAIL);
            return path;
        }

        public void GetFiles(string pattern, out DclFileInfo[] files)
        {
            DirectoryInfo dir = new DirectoryInfo(Local(CurrentDirectory));
            if (!dir.Exists)
                throw new GeneralException(GeneralException.E_FAIL);
            files = Array.ConvertAll(dir.GetFileSystemInfos(pattern == string.Empty ? "*" : pattern),
                f => new DclFileInfo { Name = f.Name, FullName = f.FullName, Type = f is DirectoryInfo ? FileType.Directory : FileType.File });
        }

        public void Dispose()
        {
        }

        private string Local(string controllerPath)
        {
            Match volume = Regex.Match(controllerPath, @"^\((\w+)\$\)[/\\]?(.*)$");
            return volume.Success ? Path.Combine(_url, volume.Groups[1].Value, volume.Groups[2].Value) : controllerPath;
        }
    }
}
