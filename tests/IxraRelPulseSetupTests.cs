/*
 * Tests a self-extracting setup built by appending a zipped PowerShell script to the test
 * assembly's own executable image. Setup builds the file, optionally adding a certificate table
 * recorded in the PE header, and Run starts it under mono with a private temp and data folder.
 * Other tests feed crafted bytes to IxraRelPayloadBoundary.Read and compare the exception message
 * with an expected code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

public class IxraRelPulseSetupTests : IDisposable {
    /// <summary>
    /// The image to which each test's payload is appended; its length is the expected payload
    /// start.
    /// </summary>
    private static readonly byte[] Executable = File.ReadAllBytes(typeof(IxraRelPulseSetup).Assembly.Location);
    /// <summary>
    /// A unique folder per test instance, so parallel tests never share temp or data paths; Dispose
    /// deletes it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ixrarel-test-" + Guid.NewGuid().ToString("N"));

    // The built exe, the payload and its footer; when signed, zero padding to 8 bytes and a certificate table.
    private static byte[] Setup(byte[] payload, bool signed) {
        MemoryStream file = new MemoryStream();
        file.Write(Executable, 0, Executable.Length);
        file.Write(payload, 0, payload.Length);
        file.Write(BitConverter.GetBytes((long)payload.Length), 0, 8);
        file.Write(Encoding.ASCII.GetBytes("IXRAREL_PAYLOAD_V1"), 0, 18);
        if (!signed) return file.ToArray();
        // The 26-byte footer is an 8-byte length plus an 18-byte marker. The offset rounds the end
        // of the footer up to a multiple of 8: an end of 1003 gives 1008, leaving five zero
        // padding bytes.
        long certificateOffset = (file.Length + 7) / 8 * 8;
        // Extending the stream fills the padding and the 16-byte table with zeros.
        file.SetLength(certificateOffset + 16);
        byte[] bytes = file.ToArray();
        // The entry holds the table offset in its low four bytes and the size 16 in its high four
        // bytes, matching a data directory's address-then-size layout.
        Patch(bytes, CertificateDirectory(bytes), certificateOffset | 16L << 32);
        return bytes;
    }

    private static byte[] Zip(string script) {
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("Install-IxraRelPulse.ps1").Open())) writer.Write(script);
        }
        return zip.ToArray();
    }

    // The offset of the certificate table's data directory entry.
    private static int CertificateDirectory(byte[] file) {
        // The PE header offset sits at 0x3c; adding 24 skips the 4-byte signature and the 20-byte
        // file header.
        int optional = BitConverter.ToInt32(file, 0x3c) + 24;
        // Magic 0x20b marks a PE32+ header, whose directories start 16 bytes later; the
        // certificate table is the fifth 8-byte entry.
        return optional + (BitConverter.ToUInt16(file, optional) == 0x20b ? 0x90 : 0x80);
    }

    private static void Patch(byte[] file, int offset, long value) {
        Array.Copy(BitConverter.GetBytes(value), 0, file, offset, 8);
    }

    private static string Code(byte[] file) {
        return Assert.Throws<InvalidDataException>(() => IxraRelPayloadBoundary.Read(new MemoryStream(file))).Message;
    }

    // Runs the setup as a user does, with stubs/ on PATH and unattended.
    private int Run(byte[] setup, out string output) {
        Directory.CreateDirectory(Path.Combine(folder, "tmp"));
        string path = Path.Combine(folder, "setup.exe");
        File.WriteAllBytes(path, setup);
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + path + "\"");
        info.UseShellExecute = false; info.RedirectStandardOutput = true;
        // Resolves stubs/ four levels above the test binaries; the colon separators assume a Unix
        // PATH.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        string tools = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".dotnet", "tools");
        info.EnvironmentVariables["PATH"] = stubs + ":" + tools + ":" + Environment.GetEnvironmentVariable("PATH");
        info.EnvironmentVariables["IXRAREL_RC_AUTOMATION"] = "1";
        info.EnvironmentVariables["IXRAREL_DATA_ROOT"] = Path.Combine(folder, "data");
        info.EnvironmentVariables["TMPDIR"] = Path.Combine(folder, "tmp");
        using (Process process = Process.Start(info)) {
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public void Dispose() {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private string Log() {
        return File.ReadAllText(Path.Combine(folder, "data", "setup-bootstrap.log"));
    }

    [Fact]
    public void SignedSetupRunsTheScriptAndRemovesTheTempFolder() {
        string output;
        Assert.Equal(0, Run(Setup(Zip("Write-Output \"ran $PSScriptRoot\""), true), out output));
        Assert.Contains("IxraRel Pulse 2.2 - Instalacao", output);
        Assert.Contains("ran " + Path.Combine(folder, "tmp", "ixrarel-pulse-setup-"), output);
        // The script reported running under a folder in tmp, so an empty tmp shows that folder was
        // deleted.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "tmp")));
    }

    [Fact]
    public void FailedScriptPassesItsCodeOnAndIsLogged() {
        string output;
        Assert.Equal(3, Run(Setup(Zip("exit 3"), false), out output));
        Assert.Contains("A instalacao nao foi concluida.", Log());
        Assert.Contains("install.log", Log());
    }

    [Fact]
    public void SetupWithoutPayloadReturnsOneAndLogsTheCode() {
        string output;
        // The bare executable carries no footer, so setup exits with code 1 and logs the code.
        Assert.Equal(1, Run(Executable, out output));
        Assert.Contains("PAYLOAD_FOOTER_MISSING", Log());
    }

    [Fact]
    public void ReadFindsThePayloadBeforeTheCertificateTableAndChecksThePadding() {
        // Lengths 64 through 71 give every padding size from zero to seven bytes.
        for (int length = 64; length < 72; length++) {
            byte[] file = Setup(new byte[length], true);
            Assert.Equal(new long[] { Executable.Length, length }, IxraRelPayloadBoundary.Read(new MemoryStream(file)));
            long certificateOffset = BitConverter.ToInt32(file, CertificateDirectory(file));
            // Zero padding leaves no byte to corrupt.
            if (certificateOffset == Executable.Length + length + 26) continue;
            // A nonzero last padding byte must be rejected.
            file[certificateOffset - 1] = 1;
            Assert.Equal("PAYLOAD_PADDING", Code(file));
        }
    }

    [Fact]
    public void ReadRejectsMalformedFilesWithTheirCode() {
        // 255 bytes is rejected as too small, but 256 zero bytes pass that check and then fail at
        // the DOS header.
        Assert.Equal("PE_TOO_SMALL", Code(new byte[255]));
        Assert.Equal("PE_DOS_HEADER", Code(new byte[256]));
        Assert.Equal("PAYLOAD_FOOTER_MISSING", Code(Executable));
        byte[] setup = Setup(new byte[64], true);
        int directory = CertificateDirectory(setup), optional = BitConverter.ToInt32(setup, 0x3c) + 24;
        Action<int, long, string> rejects = (offset, value, code) => {
            byte[] file = (byte[])setup.Clone();
            Patch(file, offset, value);
            Assert.Equal(code, Code(file));
        };
        rejects(0x3c, 0, "PE_HEADER_BOUNDS");
        rejects(optional - 24, 0, "PE_SIGNATURE");
        rejects(optional, 0, "PE_OPTIONAL_HEADER");
        // The directory count lies four bytes before the first entry, 36 bytes before this one; a
        // count of 4 excludes the certificate entry.
        rejects(directory - 36, 4, "PE_DIRECTORY_COUNT");
        // Growing the size by 8 makes the table run past the file's end.
        rejects(directory + 4, BitConverter.ToInt32(setup, directory + 4) + 8, "PE_CERTIFICATE_BOUNDS");
        // This offset is the footer's length field; the maximum length cannot fit before the
        // footer.
        rejects(Executable.Length + 64, long.MaxValue, "PAYLOAD_BOUNDS");
    }
}
