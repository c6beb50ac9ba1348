// Stand-in for XNA's Microsoft.Xna.Framework.Media on the phone: JPEG files in the user's pictures folder.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>
    /// Saves JPEG streams as files in album folders under the user's pictures directory, numbering
    /// a name that is already taken; nothing goes into a phone media library, and Dispose releases
    /// nothing.
    /// </summary>
    public sealed class Picture
    {
        internal Picture(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class MediaLibrary : IDisposable
    {
        public Picture SavePicture(string name, Stream source) => Save("Saved Pictures", name, source);

        public Picture SavePictureToCameraRoll(string name, Stream source) => Save("Camera Roll", name, source);

        public void Dispose()
        {
        }

        /// <summary>Writes the stream's JPEG bytes, from its position, beside any same-named file as "name (1).jpg".</summary>
        private static Picture Save(string album, string name, Stream source)
        {
            var data = new MemoryStream();
            source.CopyTo(data);
            byte[] b = data.GetBuffer();
            if (data.Length < 3 || b[0] != 0xFF || b[1] != 0xD8 || b[2] != 0xFF)
            {
                throw new InvalidOperationException("The picture data is not JPEG.");
            }
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), album);
            Directory.CreateDirectory(dir);
            string file = Path.GetFileName(name ?? "");
            if (file.Length == 0)
            {
                file = "Picture.jpg";
            }
            for (int i = 0; ; i++)
            {
                string path = Path.Combine(dir, i == 0 ? file : $"{Path.GetFileNameWithoutExtension(file)} ({i}){Path.GetExtension(file)}");
                try
                {
                    using (var fs = new FileStream(path, FileMode.CreateNew))
                    {
                        data.WriteTo(fs);
                    }
                    return new Picture(Path.GetFileName(path));
                }
                catch (IOException) when (File.Exists(path))
                {
                }
            }
        }
    }
}
