using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelnoVio
{
    /// <summary>
    /// Ярлык Windows (.lnk) своим кодом, без COM: двоичный формат MS-SHLLINK в простейшем
    /// рабочем виде — заголовок, LinkInfo с локальным путём к цели и строки (описание, рабочая
    /// папка, значок).
    /// </summary>
    public static class ShellLink
    {
        const int HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10, HasIconLocation = 0x40, IsUnicode = 0x80;

        /// <summary>
        /// Пишет ярлык lnkPath на targetPath. Пустые workingDir, iconPath и description
        /// в файл не попадают.
        /// </summary>
        public static void Write(string lnkPath, string targetPath, string workingDir, string iconPath, string description)
        {
            int flags = HasLinkInfo | IsUnicode;
            if (!string.IsNullOrEmpty(description)) flags |= HasName;
            if (!string.IsNullOrEmpty(workingDir)) flags |= HasWorkingDir;
            if (!string.IsNullOrEmpty(iconPath)) flags |= HasIconLocation;

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);

            // ShellLinkHeader, 76 bytes.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(flags);
            w.Write(0x20);                  // FILE_ATTRIBUTE_ARCHIVE
            w.Write(0L); w.Write(0L); w.Write(0L);  // creation, access, write time
            long size = 0;
            try { var fi = new FileInfo(targetPath); if (fi.Exists) size = fi.Length; } catch { }
            w.Write((uint)size);
            w.Write(0);                     // IconIndex
            w.Write(1);                     // SW_SHOWNORMAL
            w.Write((short)0);              // HotKey
            w.Write((short)0); w.Write(0); w.Write(0);  // Reserved1..3

            // LinkInfo: VolumeID + LocalBasePath, with the Unicode copy of the path (header 0x24)
            // so a path outside the ANSI code page still resolves.
            byte[] volume = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };  // size 17, DRIVE_FIXED, serial 0, empty label
            byte[] ansi = Bytes(Encoding.Default, targetPath);
            byte[] wide = Bytes(Encoding.Unicode, targetPath);
            const int header = 0x24;
            int volumeOff = header;
            int baseOff = volumeOff + volume.Length;
            int suffixOff = baseOff + ansi.Length;
            int baseUniOff = suffixOff + 1;
            int suffixUniOff = baseUniOff + wide.Length;
            int total = suffixUniOff + 2;
            w.Write(total);
            w.Write(header);
            w.Write(1);                     // VolumeIDAndLocalBasePath
            w.Write(volumeOff);
            w.Write(baseOff);
            w.Write(0);                     // CommonNetworkRelativeLinkOffset
            w.Write(suffixOff);
            w.Write(baseUniOff);
            w.Write(suffixUniOff);
            w.Write(volume);
            w.Write(ansi);
            w.Write((byte)0);               // CommonPathSuffix: ""
            w.Write(wide);
            w.Write((short)0);              // CommonPathSuffixUnicode: ""

            // StringData in the order the format fixes: name, working dir, icon.
            if ((flags & HasName) != 0) Str(w, description);
            if ((flags & HasWorkingDir) != 0) Str(w, workingDir);
            if ((flags & HasIconLocation) != 0) Str(w, iconPath);

            w.Write(0);                     // TerminalBlock
            w.Flush();
            File.WriteAllBytes(lnkPath, ms.ToArray());
        }

        /// <summary>Строка с нулём в конце.</summary>
        static byte[] Bytes(Encoding enc, string s)
        {
            var list = new List<byte>(enc.GetBytes(s));
            list.Add(0);
            if (enc == Encoding.Unicode) list.Add(0);
            return list.ToArray();
        }

        /// <summary>Строка StringData: число символов, затем UTF-16 без нуля в конце.</summary>
        static void Str(BinaryWriter w, string s)
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
