/*
 * End-to-end tests of the upload program. Each test builds a ProgramRun, writes a config from
 * modules and numbered slots, seeds input folders, and starts the program. It then polls with
 * WaitFor for files in the ok, fail and received folders or for lines in the log. Every WaitFor
 * assertion passes run.Log as its message, so a timeout shows what the program logged. The check
 * interval is 60000 ms while WaitFor gives up after 30 seconds, so these tests expect the program
 * to run an upload round right after it starts.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using static teltavio.upload.tests.ProgramRun;

namespace teltavio.upload.tests
{
    public class UploadProgramTests
    {
        [Fact]
        public void ConsoleRun_UploadsReadyFilesWithTheirFormFieldsAndMovesThemToSuccess()
        {
            using (var run = new ProgramRun("key"))
            {
                // Slot 1 reads subfolders and sets its own form name and an extra field; slot 2
                // keeps every default.
                run.WriteConfig("key", null, Module("files", "File",
                    run.Slot(1, "1", "fileoption.allSubDirectories=1", "file.formname=slotform", "file.department=sales"),
                    run.Slot(2, "2")));
                run.AddFile(@"in1/a.pdf");
                run.AddFile(@"in1/sub/b.txt");
                run.AddFile(@"in2/c.pdf");
                run.Start();

                // The subfolder of b.txt is expected to be kept under ok1.
                Assert.True(WaitFor(() => File.Exists(run.FullPath(@"ok1/a.pdf")) && File.Exists(run.FullPath(@"ok1/sub/b.txt")) && File.Exists(run.FullPath(@"ok2/c.pdf"))), run.Log);
                Assert.Empty(run.Files("in1"));
                Assert.Equal("content of in1/sub/b.txt", File.ReadAllText(run.FullPath(@"received/b.txt")));
                string fields = File.ReadAllText(run.FullPath(@"received/a.pdf.fields"));
                Assert.Contains("form=slotform\n", fields);
                Assert.Contains("department=sales\n", fields);
                Assert.Contains("filename=a.pdf\n", fields);
                fields = File.ReadAllText(run.FullPath(@"received/c.pdf.fields"));
                // Slot 2's empty formname is expected to fall back to the global form, and slot
                // 1's extra field is expected not to reach slot 2.
                Assert.Contains("form=globalform\n", fields);
                Assert.DoesNotContain("department", fields);
            }
        }

        [Fact]
        public void ServiceRun_UploadsARoundAndStopsOnSigterm()
        {
            using (var run = new ProgramRun("key"))
            {
                // One slot with defaults is enough here; the test is about starting under
                // mono-service and stopping on a signal.
                run.WriteConfig("key", null, Module("files", "File", run.Slot(1, "1")));
                run.AddFile(@"in1/a.pdf");
                run.Start(asService: true);

                Assert.True(WaitFor(() => File.Exists(run.FullPath(@"ok1/a.pdf"))), run.Log);
                Assert.True(File.Exists(run.FullPath(@"received/a.pdf")));
                // After the upload, SIGTERM must stop the service within 20 seconds and the
                // program must log its stopping message.
                run.Terminate();
                Assert.True(run.Program.WaitForExit(20000), "the service did not stop");
                Assert.Contains("Service wordt gestopt.", run.Log);
            }
        }

        [Fact]
        public void Refusals_WrongTokenFailsTheFiles_NoEndpointOrAMissingAdapterLeavesThemInPlace()
        {
            using (var run = new ProgramRun("other-key"))
            {
                // A module whose adapter can't be loaded, or whose files can't be moved within its
                // length limit, leaves the modules after it to run.
                run.WriteConfig("key", null, Module("nothing", "Missing", run.Slot(1, "M")),
                    Module("tooshort", "File", new Dictionary<string, string> { { "max.length.file.fullname", "10" } }, run.Slot(1, "T")),
                    Module("files", "File", run.Slot(1, "1")));
                run.AddFile(@"in1/a.pdf");
                run.AddFile(@"inM/b.pdf");
                run.AddFile(@"inT/t.pdf");
                run.Start();

                Assert.True(WaitFor(() => File.Exists(run.FullPath(@"fail1/a.pdf"))), run.Log);
                Assert.Contains("Fout bij het laden van adapter voor mudule nothing", run.Log);
                Assert.Contains("Credentials are not valid", run.Log);
                Assert.Empty(run.Files("received"));
                // The file of the module whose adapter fails to load stays where it was, and the
                // program keeps running.
                Assert.True(File.Exists(run.FullPath(@"inM/b.pdf")));
                Assert.False(run.Program.HasExited);
            }

            using (var run = new ProgramRun(null))
            {
                run.WriteConfig("key", null, Module("files", "File", run.Slot(1, "1")));
                run.AddFile(@"in1/a.pdf");
                run.Start();

                Assert.True(WaitFor(() => run.Log.Contains("Bestanden zijn niet geupload.")), run.Log);
                Assert.True(File.Exists(run.FullPath(@"in1/a.pdf")));
                Assert.Empty(run.Files("fail1"));
            }
        }

        [Fact]
        public void AdapterFilters_SkipOtherExtensionsSmallFilesAndFilesOverTheLimit()
        {
            using (var run = new ProgramRun("key"))
            {
                // The minimumFileSize of 10 applies to every module; the first module accepts only
                // pdf and doc, and the second takes at most two files.
                run.WriteConfig("key", new Dictionary<string, string> { { "minimumFileSize", "10" } },
                    Module("filtered", "File", run.Slot(1, "1", "fileoption.fileExtensionList=pdf;doc")),
                    Module("limited", "File", new Dictionary<string, string> { { "max.number.of.upload.files", "2" } }, run.Slot(1, "L")));
                run.AddFile(@"in1/a.pdf");
                run.AddFile(@"in1/b.txt");
                // Nine bytes, one under the minimum of 10, so this file must be left in place.
                run.AddFile(@"in1/small.pdf", "123456789");
                // Three files against a limit of two: two are expected in okL and one left in inL.
                for (int i = 1; i <= 3; i++) run.AddFile(@"inL/" + i + ".pdf");
                run.Start();

                Assert.True(WaitFor(() => File.Exists(run.FullPath(@"ok1/a.pdf")) && run.Files("okL").Length == 2), run.Log);
                Assert.Contains("Het maximun aantal bestanden heeft bereikt (2 bestanden).", run.Log);
                // The program is stopped before the checks, so no later round can change the
                // folders while they are read.
                run.Program.Kill();
                run.Program.WaitForExit();
                Assert.True(File.Exists(run.FullPath(@"in1/b.txt")));
                Assert.True(File.Exists(run.FullPath(@"in1/small.pdf")));
                // Exactly one of the three files is left behind.
                Assert.Single(run.Files("inL"));
            }
        }

        [Fact]
        public void AfterUpload_RemovesTheFile_MovesOntoAFreeName_AndShortensOnlyTheFileName()
        {
            using (var run = new ProgramRun("key"))
            {
                // The trailing separator lets shortFolder + "aver.pdf" form the expected path. The
                // limit of shortFolder.Length + 8 leaves eight characters for the file name, so
                // averyverylongname.pdf is expected to become "aver" plus ".pdf".
                string shortFolder = run.FullPath(@"okS/sub/");
                // The length limit is the module's: the other slots' targets stay under it.
                run.WriteConfig("key", null, Module("moves", "File",
                    new Dictionary<string, string> { { "max.length.file.fullname", (shortFolder.Length + 8).ToString() } },
                    run.Slot(1, "R", "fileoption.removeafterupload=1"),
                    run.Slot(2, "2"),
                    run.Slot(3, "S", "fileoption.allSubDirectories=1")));
                run.AddFile(@"inR/r.pdf");
                run.AddFile(@"in2/same.pdf", "uploaded now");
                // An earlier file already holds the name same.pdf, so the new upload must move to
                // same_1.pdf and leave the earlier one unchanged.
                run.AddFile(@"ok2/same.pdf", "uploaded before");
                run.AddFile(@"inS/sub/averyverylongname.pdf");
                run.Start();

                Assert.True(WaitFor(() => File.Exists(run.FullPath(@"received/r.pdf")) && !File.Exists(run.FullPath(@"inR/r.pdf")) &&
                                          File.Exists(run.FullPath(@"ok2/same_1.pdf")) && File.Exists(shortFolder + "aver.pdf")), run.Log);
                Assert.Empty(run.Files("okR"));
                Assert.Equal("uploaded before", File.ReadAllText(run.FullPath(@"ok2/same.pdf")));
                Assert.Equal("uploaded now", File.ReadAllText(run.FullPath(@"ok2/same_1.pdf")));
            }
        }
    }
}
