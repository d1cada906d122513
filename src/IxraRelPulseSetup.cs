/*
 * Extracts a zip payload embedded in the running executable into a fresh temporary folder, runs
 * the PowerShell install script it contains in a hidden window, and returns that script's exit
 * code. IxraRelPayloadBoundary.Read checks the PE headers and finds a footer (an 8-byte length
 * plus an ASCII marker) just before the certificate table or the end of file. It returns where the
 * payload starts and how long it is. Main copies that byte range to setup.zip and extracts it. Any
 * failure goes through ReportFailure, and the temporary folder is deleted on every exit path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

public static class IxraRelPulseSetup {
    /// <summary>
    /// A failure to write the log is swallowed, so the dialog below is still shown.
    /// </summary>
    private static void ReportFailure(string message) {
        try {
            string root = Environment.GetEnvironmentVariable("IXRAREL_DATA_ROOT");
            if (string.IsNullOrWhiteSpace(root)) {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoVex", "Pulse", "data");
            }
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "setup-bootstrap.log"), DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
        } catch { }
        // Setting IXRAREL_RC_AUTOMATION suppresses the dialog so unattended runs do not block.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IXRAREL_RC_AUTOMATION"))) {
            MessageBox.Show(message, "IxraRel Pulse 2.2", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public static int Main() {
        // A new GUID in "N" form gives each run its own folder.
        string tempRoot = Path.Combine(Path.GetTempPath(), "ixrarel-pulse-setup-" + Guid.NewGuid().ToString("N"));
        try {
            string executablePath = typeof(IxraRelPulseSetup).Assembly.Location;
            using (FileStream source = File.OpenRead(executablePath)) {
                // Index 0 is the payload's file offset and index 1 is its length.
                long[] boundary = IxraRelPayloadBoundary.Read(source);
                long payloadLength = boundary[1];
                source.Position = boundary[0];
                Directory.CreateDirectory(tempRoot);
                string zipPath = Path.Combine(tempRoot, "setup.zip");
                using (FileStream zip = File.Create(zipPath)) {
                    // The payload is copied in 1 MiB chunks. A 2.5 MiB payload reads 1 MiB, 1 MiB,
                    // then 0.5 MiB. Math.Min keeps each count within int range before the cast.
                    byte[] buffer = new byte[1024 * 1024];
                    long remaining = payloadLength;
                    while (remaining > 0) {
                        int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                        // A short read means the footer's length is larger than the file, so
                        // copying stops with an error that the catch below turns into exit code 1.
                        if (read <= 0) throw new EndOfStreamException();
                        zip.Write(buffer, 0, read);
                        remaining -= read;
                    }
                }
                ZipFile.ExtractToDirectory(zipPath, tempRoot);
            }
            Console.WriteLine("IxraRel Pulse 2.2 - Instalacao");
            // The script path is quoted so a temporary path containing spaces reaches PowerShell
            // as one argument.
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(tempRoot, "Install-IxraRelPulse.ps1") + "\"");
            info.UseShellExecute = false; info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden;
            Process process = Process.Start(info);
            process.WaitForExit();
            if (process.ExitCode != 0) {
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoVex", "Pulse", "data", "install.log");
                ReportFailure("A instalacao nao foi concluida.\n\nDiagnostico: " + logPath);
            }
            // The script's exit code becomes the process exit code, so 0 means success.
            return process.ExitCode;
        } catch (Exception error) {
            ReportFailure("A instalacao nao foi concluida.\n\n" + error.ToString());
            return 1;
        } finally { try { Directory.Delete(tempRoot, true); } catch { } }
    }
}

public static class IxraRelPayloadBoundary {
    public static long[] Read(Stream source) {
        BinaryReader reader = new BinaryReader(source, System.Text.Encoding.ASCII, true);
        long length = source.Length;
        if (length < 256) throw new InvalidDataException("PE_TOO_SMALL");
        source.Position = 0;
        // 0x5a4d is the "MZ" DOS signature, and offset 0x3c holds the file offset of the PE
        // header.
        if (reader.ReadUInt16() != 0x5a4d) throw new InvalidDataException("PE_DOS_HEADER");
        source.Position = 0x3c;
        long peOffset = reader.ReadUInt32();
        if (peOffset < 0x40 || peOffset > length - 0x98) throw new InvalidDataException("PE_HEADER_BOUNDS");
        source.Position = peOffset;
        // 0x00004550 is "PE\0\0" read little-endian.
        if (reader.ReadUInt32() != 0x00004550) throw new InvalidDataException("PE_SIGNATURE");
        // SizeOfOptionalHeader sits 20 bytes into the PE header, and the optional header begins
        // after the 4-byte signature and 20-byte COFF header.
        source.Position = peOffset + 20;
        int optionalHeaderSize = reader.ReadUInt16();
        long optionalOffset = peOffset + 24;
        source.Position = optionalOffset;
        int magic = reader.ReadUInt16();
        // The certificate entry is data directory 4. Directories start at 0x70 in PE32+ and at
        // 0x60 in PE32, giving 0x70 + 4*8 = 0x90 and 0x60 + 4*8 = 0x80.
        int certificateDirectoryOffset = magic == 0x020b ? 0x90 : magic == 0x010b ? 0x80 : -1;
        if (certificateDirectoryOffset < 0 || optionalHeaderSize < certificateDirectoryOffset + 8 || optionalOffset + optionalHeaderSize > length) throw new InvalidDataException("PE_OPTIONAL_HEADER");
        // Stepping back 36 bytes reaches NumberOfRvaAndSizes, which must be at least 5 for entry 4
        // to exist.
        source.Position = optionalOffset + certificateDirectoryOffset - 36;
        if (reader.ReadUInt32() < 5) throw new InvalidDataException("PE_DIRECTORY_COUNT");
        source.Position = optionalOffset + certificateDirectoryOffset;
        long certificateOffset = reader.ReadUInt32();
        long certificateSize = reader.ReadUInt32();
        if ((certificateOffset == 0) != (certificateSize == 0)) throw new InvalidDataException("PE_CERTIFICATE_BOUNDS");
        long searchEnd = length;
        if (certificateOffset != 0) {
            // A certificate table must be 8-byte aligned, lie after the headers and end exactly at
            // end of file.
            if (certificateOffset % 8 != 0 || certificateOffset < optionalOffset + optionalHeaderSize || certificateSize < 8 || certificateOffset + certificateSize != length) {
                throw new InvalidDataException("PE_CERTIFICATE_BOUNDS");
            }
            searchEnd = certificateOffset;
        }
        byte[] magicBytes = System.Text.Encoding.ASCII.GetBytes("IXRAREL_PAYLOAD_V1");
        // Without a certificate, the footer must end at end of file. With one, up to 7 zero bytes
        // may pad up to the aligned table. For example, searchEnd 4096 with padding 3 gives
        // footerOffset 4096 - 3 - 18 - 8 = 4067.
        for (int padding = 0; padding <= (certificateOffset == 0 ? 0 : 7); padding++) {
            long footerOffset = searchEnd - padding - magicBytes.Length - 8;
            if (footerOffset < optionalOffset + optionalHeaderSize) continue;
            source.Position = footerOffset;
            long payloadLength = reader.ReadInt64();
            byte[] candidate = reader.ReadBytes(magicBytes.Length);
            if (System.Text.Encoding.ASCII.GetString(candidate) != "IXRAREL_PAYLOAD_V1") continue;
            // The payload must fit between the end of the optional header and the footer.
            if (payloadLength <= 0 || payloadLength > footerOffset - (optionalOffset + optionalHeaderSize)) {
                throw new InvalidDataException("PAYLOAD_BOUNDS");
            }
            for (int paddingByte = 0; paddingByte < padding; paddingByte++) {
                if (reader.ReadByte() != 0) throw new InvalidDataException("PAYLOAD_PADDING");
            }
            // The payload ends exactly where the footer begins.
            return new long[] { footerOffset - payloadLength, payloadLength };
        }
        throw new InvalidDataException("PAYLOAD_FOOTER_MISSING");
    }
}
