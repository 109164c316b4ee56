/*
 * Tests FileDescriptor streaming and the folder tracker used when pasting. GetStream is expected
 * to ask the host through the registered callback and then read the file once it exists, or to end
 * with an empty stream if the status becomes canceled. The tracker signals each folder once every
 * file under it has ended, and signals empty folders up front. Every test works inside its own
 * temp root, which is removed on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CopyAndPaste;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VelriVo.Tests
{
    public class CopyAndPasteTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "paste_" + Guid.NewGuid().ToString("N"));

        public CopyAndPasteTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void GetStreamAsksTheHostAndReturnsTheFileOnceItExists()
        {
            string path = Path.Combine(root, "photo.jpg");
            var fd = FileDescriptor.FromFile(path, "id-1");
            string asked = null;
            // The callback records the request and also creates the file, so the file exists by
            // the time GetStream reads it.
            fd.RegisterStreamInfo(42, msg =>
            {
                asked = msg;
                File.WriteAllText(path, "phone bytes");
            });

            using (var reader = new StreamReader(fd.GetStream()))
                Assert.Equal("phone bytes", reader.ReadToEnd());

            // The request is JSON that carries the task id given to RegisterStreamInfo, a
            // FileStatus of 0 and isshowtransmit true; once the read is done the status is
            // DOWNLOADED.
            var message = JObject.Parse(asked);
            Assert.Equal(42, (int)message["TaskId"]);
            Assert.Equal(0, (int)message["FileStatus"]);
            Assert.True((bool)message["isshowtransmit"]);
            Assert.Equal((int)FDStatus.DOWNLOADED, fd.GetFdStatus());
        }

        [Fact]
        public void GetStreamEndsEmptyOnceCanceledAndGivesNullWithoutACallbackOrForAFolder()
        {
            var fd = FileDescriptor.FromFile(Path.Combine(root, "never.bin"), "id-2");
            // Canceling from inside the callback makes GetStream return an empty stream for a file
            // that is never written.
            fd.RegisterStreamInfo(43, msg => fd.SetFdStatus((int)FDStatus.CANCELED));
            using (var stream = fd.GetStream())
                Assert.Equal(0, stream.Length);

            // Without a registered callback, or for a directory descriptor, GetStream returns
            // null.
            Assert.Null(FileDescriptor.FromFile(Path.Combine(root, "no-callback.bin"), "id-3").GetStream());
            Assert.Null(FileDescriptor.FromFile(root, "id-4", isDirectory: true).GetStream());
        }

        [Fact]
        public void DescriptorsFromFileInfoEachReadTheFileTheyName()
        {
            string first = Path.Combine(root, "first.txt"), second = Path.Combine(root, "second.txt");
            File.WriteAllText(first, "first bytes");
            File.WriteAllText(second, "second bytes");
            // Two descriptors built from FILEDESCRIPTOR structs must each stream their own
            // cFileName, so neither one reads the other's file.
            var a = FileDescriptor.FromFileInfo(new FILEDESCRIPTOR { cFileName = first });
            var b = FileDescriptor.FromFileInfo(new FILEDESCRIPTOR { cFileName = second });

            using (var reader = new StreamReader(a.GetStream()))
                Assert.Equal("first bytes", reader.ReadToEnd());
            using (var reader = new StreamReader(b.GetStream()))
                Assert.Equal("second bytes", reader.ReadToEnd());
        }

        [Fact]
        public void TheTrackerSignalsNestedFoldersAfterTheirFilesAndEmptyFoldersAtOnce()
        {
            string a = Path.Combine(root, "A"), b = Path.Combine(a, "B"), c = Path.Combine(root, "C");
            string file1 = Path.Combine(a, "1.txt"), file2 = Path.Combine(b, "2.txt");
            var list = new[]
            {
                FileDescriptor.FromFile(a, "A", isDirectory: true),
                FileDescriptor.FromFile(b, "B", isDirectory: true),
                FileDescriptor.FromFile(c, "C", isDirectory: true),
                FileDescriptor.FromFile(file1, "1"),
                FileDescriptor.FromFile(file2, "2"),
            };
            var signaled = new List<string>();
            // The tracker gets the whole list and calls back with the id and path of each folder
            // it signals.
            var tracker = new CopyPasteDirectoryStreamTracker(list, (id, path) => signaled.Add(id));

            // C has no files under it, so it is signaled at once; the repeated call adds nothing
            // because empty folders are signaled only once.
            tracker.SignalEmptyDirsOnce();
            tracker.SignalEmptyDirsOnce();
            Assert.Equal(new[] { "C" }, signaled);

            // B holds only 2.txt, so ending that file completes B. A still waits for 1.txt even
            // though its subfolder is done.
            tracker.OnFileStreamEnd(file2);
            Assert.Equal(new[] { "C", "B" }, signaled);

            // Ending 1.txt completes A, the last pending folder, so nothing is left to take.
            tracker.OnFileStreamEnd(file1);
            Assert.Equal(new[] { "C", "B", "A" }, signaled);
            Assert.Empty(tracker.TakeRemainingUnsignaledDirs());
        }

        [Fact]
        public void TakeRemainingFlushesTheFoldersStillPending()
        {
            string a = Path.Combine(root, "A");
            var list = new[] { FileDescriptor.FromFile(a, "A", isDirectory: true), FileDescriptor.FromFile(Path.Combine(a, "x.txt"), "x") };
            var signaled = new List<string>();
            var tracker = new CopyPasteDirectoryStreamTracker(list, (id, path) => signaled.Add(id));

            // Returns the folders not yet signaled, keyed by id, and drops them from tracking, so
            // a later file end signals nothing.
            var remaining = tracker.TakeRemainingUnsignaledDirs();

            Assert.Equal("A", Assert.Single(remaining).Key);
            tracker.OnFileStreamEnd(Path.Combine(a, "x.txt"));
            Assert.Empty(signaled);
        }
    }
}
