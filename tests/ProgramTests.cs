/*
 * Runs the built program end to end and checks what it leaves behind. Each test prepares its own
 * folder with NewDir, drives the program with Run, and then checks four things: the captured
 * terminal text, the CSV reports in the folder's temp, the copies on the FTP server's disk, and
 * the hdv.config the program rewrites. Setting reads that config after the run, so values the
 * program writes back, such as data_last, are seen. Report and AssertUploaded build file names
 * from Stamp, so they expect the run and the checks to fall on the same day.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace hdv_transfer.Tests;

// Each test starts the built hdv_transfer.exe under Mono as a user does, in a pseudo-terminal,
// from a temp folder holding a copy of the build and its own hdv.config; the hosts are those
// of stubs/start (MariaDB loaded from stubs/cv_system.sql, pure-ftpd on 127.0.0.1:2121).
public class ProgramTests
{
    /// <summary>
    /// Computed once per test class load; each loop step moves one folder up from the test binaries
    /// until src/hdv_transfer.csproj is found.
    /// </summary>
    static readonly string Root = FindRoot();
    const string FtpFiles = "/home/dealer_ftp/files";
    /// <summary>
    /// Stamp matches the yyMMdd part of report file names, while Today is in the yyyy-MM-dd form
    /// the tests expect in data_last.
    /// </summary>
    static readonly string Stamp = DateTime.Now.ToString("yyMMdd");
    static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "hdv_transfer.csproj"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    // a copy of the build with stubs/hdv.config, its paths pointed at stubs/cv_system and
    // at the folder's own temp, and the given keys set; the dealer's files on the FTP server removed
    static string NewDir(params (string key, string value)[] settings)
    {
        var dir = Directory.CreateTempSubdirectory("hdv_").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "src", "bin", "Debug", "net48")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(dir, "temp"));
        // Each search text includes the surrounding quotes, so only those exact config values are
        // rewritten.
        var cfg = File.ReadAllText(Path.Combine(Root, "stubs", "hdv.config"))
            .Replace("\"stubs/cv_system\"", $"\"{Root}/stubs/cv_system\"")
            .Replace("\"/tmp\"", $"\"{dir}/temp\"");
        foreach (var (key, value) in settings)
            cfg = Regex.Replace(cfg, $"key=\"{key}\" value=\"[^\"]*\"", $"key=\"{key}\" value=\"{value}\"");
        File.WriteAllText(Path.Combine(dir, "hdv.config"), cfg);
        // Looks up dealer_kod in the config just written, so an overridden code is used; clearing
        // that dealer's old files in every subfolder means later upload checks see only this run.
        foreach (var old in Directory.GetFiles(FtpFiles, $"{Setting(dir, "dealer_kod")}_*", SearchOption.AllDirectories))
            File.Delete(old);
        return dir;
    }

    // runs `mono hdv_transfer.exe ARGS` in a terminal; answers "(T/N)" with the key and each ENTER prompt with Enter
    static string Run(string dir, string args = "", char answer = 'N')
    {
        // The util-linux script command runs the program in a pseudo-terminal: -q silences its
        // messages, -e passes on the child's exit code, -c names the command, and /dev/null
        // discards the typescript.
        var psi = new ProcessStartInfo("script", $"-qec \"mono hdv_transfer.exe {args}\" /dev/null")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        psi.Environment["TERM"] = "xterm";
        psi.Environment["LANG"] = "C.UTF-8";
        using var p = Process.Start(psi)!;
        var output = new StringBuilder();
        // Output is drained on a separate task so a full pipe never blocks the program while the
        // loop below polls; the lock guards the shared builder.
        var reader = Task.Run(() =>
        {
            var buf = new char[4096];
            int n;
            while ((n = p.StandardOutput.Read(buf, 0, buf.Length)) > 0)
                lock (output) output.Append(buf, 0, n);
        });
        bool asked = false;
        int entered = 0;
        var until = DateTime.Now.AddSeconds(120);
        // Polls every 200 ms until the process exits or 120 seconds pass.
        while (!p.WaitForExit(200) && DateTime.Now < until)
        {
            string text;
            lock (output) text = output.ToString();
            // The answer key is sent at most once, at the first sight of the prompt.
            if (!asked && text.Contains("(T/N)"))
            {
                p.StandardInput.Write(answer);
                asked = true;
            }
            // Counts every ENTER seen so far against those already answered and sends at most one
            // Enter per poll; for example, a second prompt makes the count 2 against 1 answered,
            // so one more carriage return is written.
            if (Regex.Matches(text, "ENTER").Count > entered)
            {
                p.StandardInput.Write('\r');
                entered++;
            }
            p.StandardInput.Flush();
        }
        // Kill(true) ends the whole tree, both script and the mono process under it.
        if (!p.HasExited) p.Kill(true);
        // Gives the reader up to five seconds to append what is left in the pipe.
        reader.Wait(5000);
        lock (output) return output.ToString();
    }

    static string Report(string dir, string dealer, string kind) =>
        Path.Combine(dir, "temp", $"{dealer}_{Stamp}_{kind}.CSV");

    static string Setting(string dir, string key) =>
        Regex.Match(File.ReadAllText(Path.Combine(dir, "hdv.config")), $"key=\"{key}\" value=\"([^\"]*)\"").Groups[1].Value;

    static void AssertUploaded(string dir, string dealer)
    {
        // Compared byte for byte, so any change in line endings or encoding during upload fails
        // the test.
        Assert.Equal(File.ReadAllBytes(Report(dir, dealer, "PARTS")), File.ReadAllBytes($"{FtpFiles}/partstock/{dealer}_{Stamp}_PARTS.CSV"));
        Assert.Equal(File.ReadAllBytes(Report(dir, dealer, "BIKES")), File.ReadAllBytes($"{FtpFiles}/bikestock/{dealer}_{Stamp}_BIKES.CSV"));
    }

    [Fact]
    public void FirstStart_WritesDefaults_GoesOnWithoutParameterFile_AndStopsAtMissingWorkingFolder()
    {
        var dir = NewDir();
        // Deleting the config makes the program start without a parameter file and write its
        // defaults.
        File.Delete(Path.Combine(dir, "hdv.config"));

        var output = Run(dir);

        var defaults = new Dictionary<string, string>
        {
            ["cv_system_pth"] = @"c:\obvavan\cv_system", ["pth_temp"] = @"c:\obvavan\temp", ["dzien_raportu"] = "7",
            ["mag_lista"] = "1,2,3,4,5,6,7,8,9,10,11,12,13,14,15", ["mar_lista"] = "HD,Harley", ["stat_lista"] = "MAG,MA1,DPZ,SPR",
            ["dealer_kod"] = "123456", ["hdv_kod"] = "1000", ["data_last"] = "1410-07-15", ["hdv_host"] = "203.0.113.10",
        };
        foreach (var (key, value) in defaults) Assert.Equal(value, Setting(dir, key));
        Assert.Contains("Brak dostępu do pliku parametrów...", output);
        Assert.Contains("Nazwa dealera: Przykładowy Dealer Sp.z o.o.", output);
        Assert.Contains(@"Nie istnieje folder roboczy: c:\obvavan\temp", output);
        Assert.DoesNotContain("(T/N)", output);
    }

    [Fact]
    public void Summary_ShowsDealerSystemFromParameterFileAndCvParams_AndAnswerN_GeneratesNothing()
    {
        var dir = NewDir(("dealer_kod", "200000"));

        var output = Run(dir, answer: 'N');

        Assert.Contains("Nazwa serwera: 127.0.0.1", output);
        Assert.Contains("Nazwa bazy: cv_system", output);
        Assert.Contains("Login użytkownika: cv_user", output);
        Assert.Contains("Port: 3306", output);
        Assert.Contains("Nazwa dealera: Moto Serwis Sp. z o.o. ul. Polna 12 60-101 Poznań", output);
        Assert.Contains("(T/N)", output);
        Assert.DoesNotContain("Generowanie raportu", output);
        // With N, temp must stay empty: no report file is created at all.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "temp")));
    }

    [Fact]
    public void DealerCodeOfFiveCharacters_StopsWithItsMessage()
    {
        var dir = NewDir(("dealer_kod", "12345"));

        var output = Run(dir);

        Assert.Contains("Kod dealera ma mieć dokładnie sześć znaków a w parametrach wpisano: 12345", output);
        Assert.DoesNotContain("(T/N)", output);
    }

    [Fact]
    public void ManualT_WritesBothReports_UploadsThem_AndRecordsDataLast()
    {
        var dir = NewDir(("dealer_kod", "200001"));

        var output = Run(dir, answer: 'T');

        Assert.Contains("Gotowe, wciśnij ENTER", output);
        // Reports use \n line endings and keep the quantity as stored, e.g. 2.5.
        Assert.Equal("DealerNumber,PartNumber,Quantity\n200001,12345-67,5\n200001,99.100A,1\n200001,44444-05,2.5\n",
            File.ReadAllText(Report(dir, "200001", "PARTS")));
        Assert.Equal("DealerNumber,VIN,Quantity\n200001,1HD1KEF10PB600001,1\n200001,1HD1KHM19NB600002,1\n",
            File.ReadAllText(Report(dir, "200001", "BIKES")));
        AssertUploaded(dir, "200001");
        Assert.Equal(Today, Setting(dir, "data_last"));
    }

    [Fact]
    public void Auto_GeneratesOnReportDay_AndNothingOnAnotherWeekday()
    {
        var daily = NewDir(("dealer_kod", "200002"), ("dzien_raportu", "7"));
        Run(daily, "AUTO");
        AssertUploaded(daily, "200002");
        Assert.Equal(Today, Setting(daily, "data_last"));

        // DayOfWeek runs from 0 (Sunday) to 6, so Saturday gives (6 + 1) % 7 = 0, a Sunday; the
        // daily dealer above uses 7, which the test expects to generate on any day.
        var tomorrow = ((int)DateTime.Now.DayOfWeek + 1) % 7;
        var other = NewDir(("dealer_kod", "200003"), ("dzien_raportu", tomorrow.ToString()));
        var output = Run(other, "AUTO");
        // On the first of the month the test expects a report even on the wrong weekday.
        if (DateTime.Now.Day == 1)
        {
            Assert.True(File.Exists(Report(other, "200003", "PARTS")));
        }
        else
        {
            Assert.Contains("to nie jest właściwy dzień na generowanie raportu", output);
            Assert.Empty(Directory.GetFiles(Path.Combine(other, "temp")));
            Assert.Equal("1410-07-15", Setting(other, "data_last"));
        }
    }

    [Fact]
    public void QueryFailedOrUploadRefused_EndsWithFailure_AndKeepsDataLast()
    {
        // An empty stat_lista is expected to make the report query fail, so nothing is uploaded.
        var query = NewDir(("dealer_kod", "200008"), ("stat_lista", ""));
        var failed = Run(query, answer: 'T');
        Assert.Contains("Nie udało się wygenerować raportu", failed);
        Assert.False(File.Exists($"{FtpFiles}/bikestock/200008_{Stamp}_BIKES.CSV"));
        Assert.Equal("1410-07-15", Setting(query, "data_last"));

        // Binding to port 0 takes a free port, and stopping the listener leaves nothing there, so
        // the upload connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dir = NewDir(("dealer_kod", "200004"), ("hdv_host", $"127.0.0.1:{port}"));

        var output = Run(dir, answer: 'T');

        Assert.Contains("Status transferu: nieudany...", output);
        Assert.Contains("Nie udało się wygenerować raportu", output);
        Assert.Equal("1410-07-15", Setting(dir, "data_last"));
    }

    [Fact]
    public void SupplierFilter_KeepsOnlyHdvKod_AndAllSuppliersWhenEmptyOr9999()
    {
        // Each tuple gives hdv_kod, a distinct dealer code, and whether another supplier's part is
        // expected in the report.
        foreach (var (kod, dealer, otherSupplier) in new[] { ("1000", "200005", false), ("", "200006", true), ("9999", "200007", true) })
        {
            var dir = NewDir(("dealer_kod", dealer), ("hdv_kod", kod));
            Run(dir, answer: 'T');
            var parts = File.ReadAllText(Report(dir, dealer, "PARTS"));
            Assert.Contains($"{dealer},12345-67,5\n", parts);
            Assert.Equal(otherSupplier, parts.Contains($"{dealer},88888-03,7\n"));
        }
    }
}
