// Stand-in for the vbAccelerator ShellLink wrapper, which drives Windows' COM shell link object.
// There is no COM here, so this writes the shortcut file itself in the Shell Link (.lnk) layout:
// the 76-byte header, the relative path and working directory as Unicode StringData, and the
// terminal block.
using System;
using System.IO;
using System.Text;

namespace ELVALIX.DBS.Setup.vbAccelerator
{
    public class ShellLink : IDisposable
    {
        private const int HasRelativePath = 0x08;
        private const int HasWorkingDir = 0x10;
        private const int IsUnicode = 0x80;
        private const int ShowNormal = 1;

        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        public string Target { get; set; }

        public string WorkingDirectory { get; set; }

        public void Save(string path)
        {
            using (var writer = new BinaryWriter(File.Create(path), Encoding.Unicode))
            {
                writer.Write(0x4C);
                writer.Write(LinkClsid.ToByteArray());
                writer.Write(HasRelativePath | HasWorkingDir | IsUnicode);
                // File attributes, the three file times, file size and icon index stay zero.
                writer.Write(new byte[4 + 3 * 8 + 4 + 4]);
                writer.Write(ShowNormal);
                // Hot key and the reserved fields.
                writer.Write(new byte[2 + 2 + 4 + 4]);

                foreach (var text in new[] { Target ?? "", WorkingDirectory ?? "" })
                {
                    writer.Write((ushort)text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }

                writer.Write(0);
            }
        }

        public void Dispose()
        {
        }
    }
}
