using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Observer;
using Xunit;

namespace Tests.Screenshots
{
    /// <summary>
    /// Each test works in its own storage folder from ScreenshotStorageHost, which is removed on
    /// dispose.
    /// </summary>
    public class ScreenshotStorageTests
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// This date matches the "2024-05-01" capture folders used below.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 5, 1);

        [Fact]
        public async Task The_storage_lists_a_folder_s_users_devices_capture_days_and_screenshots_with_their_sizes()
        {
            using (var host = new ScreenshotStorageHost())
            {
                // Paths are laid out as user/device/day/file, and the second argument is the file
                // size in bytes.
                host.Write("7/desk/2024-05-01/a.jpg", 3);
                host.Write("7/desk/2024-05-01/b.jpg", 5);
                // The .txt file and the "drafts" folder are set up so that the listings below must
                // skip them.
                host.Write("7/desk/2024-05-01/notes.txt", 1);
                host.Write("7/desk/drafts/c.jpg", 1);
                host.Write("7/laptop/2024-05-02/d.jpg", 2);
                host.Write("8/desk/2024-05-03/e.jpg", 4);

                Assert.Equal(new[] { "7", "8" }, Names(await host.Storage.GetUserLevelDirectoriesAsync(None)));
                Assert.Equal(new[] { "desk", "laptop" }, Names(await host.Storage.GetDeviceLevelDirectoriesAsync(7, None)));
                // Only folders named as dates count as capture days, so "drafts" is left out.
                Assert.Equal(new[] { "2024-05-01" }, Names(await host.Storage.GetCaptureLevelDirectoriesAsync(7, "desk", None)));
                var files = await host.Storage.GetScreenshotLevelFilesAsync(7, "desk", Day, None);
                // The files are sorted so that the assert does not depend on the order the file
                // system lists them in.
                Assert.Equal(new[] { ("a.jpg", 3L), ("b.jpg", 5L) }, files.Select(f => (Path.GetFileName(f.Path), f.Size)).OrderBy(f => f.Item1));
            }
        }

        [Fact]
        public async Task A_screenshot_is_saved_in_an_established_storage_read_back_and_deleted()
        {
            using (var host = new ScreenshotStorageHost())
            {
                // Establishing the storage with a null argument leaves the folder empty.
                await host.Storage.EstablishStorageEnvironmentAsync(null, None);
                Assert.Empty(Directory.EnumerateFileSystemEntries(host.Folder));

                var path = Path.Combine(host.Folder, "7", "desk", "2024-05-01", "a.jpg");
                using (var stream = await host.Storage.OpenSaveScreenshotStreamAsync(path, None))
                    stream.Write(new byte[] { 1, 2, 3 });
                using (var stream = await host.Storage.OpenDownloadScreenshotStreamAsync(path, None))
                    Assert.Equal(new byte[] { 1, 2, 3 }, new BinaryReader(stream).ReadBytes(10));
                Assert.Equal(3, (await host.Storage.GetScreenshotAsync(path, None)).Size);

                Assert.Equal(3, (await host.Storage.DeleteScreenshotAsync(path, None)).Size);
                Assert.False(File.Exists(path));
                // A second delete, and a read of the deleted file, give null rather than throwing.
                Assert.Null(await host.Storage.DeleteScreenshotAsync(path, None));
                Assert.Null(await host.Storage.GetScreenshotAsync(path, None));
            }
        }

        [Fact]
        public async Task A_capture_day_assumed_empty_stays_while_it_holds_files_and_devices_and_users_go_with_their_contents()
        {
            using (var host = new ScreenshotStorageHost())
            {
                host.Write("7/desk/2024-05-01/a.jpg", 3);
                host.Write("7/laptop/2024-05-01/b.jpg", 3);
                host.Write("8/desk/2024-05-01/c.jpg", 3);

                // With true, a day that still holds a file is left in place and false is returned.
                Assert.False(await host.Storage.DeleteCaptureLevelDirectoryAsync(7, "desk", Day, true, None));
                Assert.True(File.Exists(Path.Combine(host.Folder, "7/desk/2024-05-01/a.jpg")));
                // With false, the day is deleted together with its files.
                Assert.True(await host.Storage.DeleteCaptureLevelDirectoryAsync(7, "desk", Day, false, None));
                // Deleting a day that is already gone still returns true.
                Assert.True(await host.Storage.DeleteCaptureLevelDirectoryAsync(7, "desk", Day, true, None));
                Assert.True(await host.Storage.DeleteDeviceLevelDirectoryAsync(7, "laptop", None));
                Assert.True(await host.Storage.DeleteUserLevelDirectoryAsync(8, None));

                Assert.Equal(new[] { "desk" }, Names(await host.Storage.GetDeviceLevelDirectoriesAsync(7, None)));
                Assert.Equal(new[] { "7" }, Names(await host.Storage.GetUserLevelDirectoriesAsync(None)));
            }
        }

        [Fact]
        public async Task The_watcher_reports_a_new_a_renamed_and_a_deleted_screenshot()
        {
            using (var host = new ScreenshotStorageHost())
            {
                var changes = new BlockingCollection<ScreenshotStorageEntityChanged>();
                await host.Storage.EstablishStorageEnvironmentAsync(null, None);
                // This file is written before observing starts, and it is not a screenshot.
                var day = Path.GetDirectoryName(host.Write("7/desk/2024-05-01/old.txt", 1));
                // The subscription is made before observing starts, so that no early change is
                // missed.
                using (host.Storage.ObserveScreenshotStorageEntityChanges().Subscribe(changes.Add))
                {
                    host.Storage.StartObservingScreenshotStorageEntityChanges(host.Folder);
                    // This .txt write must raise no change, and Next fails on any change with a
                    // .txt path.
                    host.Write("7/desk/2024-05-01/notes.txt", 1);
                    var created = Next(changes, ScreenshotStorageEntityChange.Create, host.Write("7/desk/2024-05-01/a.jpg", 3));
                    File.Move(Path.Combine(day, "a.jpg"), Path.Combine(day, "b.jpg"));
                    var renamed = Next(changes, ScreenshotStorageEntityChange.Rename, Path.Combine(day, "b.jpg"));
                    File.Delete(Path.Combine(day, "b.jpg"));
                    var deleted = Next(changes, ScreenshotStorageEntityChange.Delete, Path.Combine(day, "b.jpg"));
                    host.Storage.StopObservingScreenshotStorageEntityChanges();

                    Assert.Equal((7, "desk", Day), (created.NewEntity.UserId, created.NewEntity.StorageId, created.NewEntity.Date));
                    // On a rename, the old entity keeps the former path and the new entity keeps
                    // the size.
                    Assert.Equal((Path.Combine(day, "a.jpg"), 3L), (renamed.OldEntity.Path, renamed.NewEntity.Size));
                    // A delete carries no new entity.
                    Assert.Null(deleted.NewEntity);
                }
            }
        }

        [Fact]
        public void The_parser_takes_only_screenshot_files_laid_out_as_the_storage_builds_them()
        {
            const string root = "/store";
            // The parser must reject these paths before asking for the size, or this delegate
            // throws.
            Func<long?> sizeNotRead = () => throw new InvalidOperationException("The size of a path that is no screenshot was read.");
            // Each path breaks one rule: not a jpg, not a date folder, a non-numeric user, the day
            // folder itself, a nested folder, outside the root, or no user level in a multi-user
            // store.
            foreach (var path in new[] { "/store/7/desk/2024-05-01/notes.txt", "/store/7/desk/drafts/a.jpg", "/store/x/desk/2024-05-01/a.jpg",
                "/store/7/desk/2024-05-01", "/store/7/desk/2024-05-01/sub/a.jpg", "/other/7/desk/2024-05-01/a.jpg", "/store/desk/2024-05-01/a.jpg" })
                Assert.False(ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(root, path, sizeNotRead, true, out _), path);

            // In a single-user store a path has no user level, and UserId is null.
            Assert.True(ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(root, "/store/desk/2024-05-01/a.jpg", () => 3, false, out var entity));
            Assert.Equal((null, "desk", Day, 3L), (entity.UserId, entity.StorageId, entity.Date, entity.Size));
            // In a single-user store, a path with a user level is rejected.
            Assert.False(ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(root, "/store/7/desk/2024-05-01/a.jpg", sizeNotRead, false, out _));
        }

        [Fact]
        public async Task A_single_user_store_keeps_its_devices_in_the_root()
        {
            using (var host = new ScreenshotStorageHost(multipleUserStorage: false))
            {
                host.Write("desk/2024-05-01/a.jpg", 3);
                // A single-user store ignores the user id it is given.
                Assert.Equal(new[] { "desk" }, Names(await host.Storage.GetDeviceLevelDirectoriesAsync(7, None)));
                Assert.Equal("a.jpg", Path.GetFileName((await host.Storage.GetScreenshotLevelFilesAsync(null, "desk", Day, None)).Single().Path));
            }
        }

        [Fact]
        public void A_storage_provider_is_picked_only_by_a_name_it_carries()
        {
            // No provider in the given assembly carries the name "Cloud", so registration throws
            // and the message quotes the name.
            var exception = Assert.Throws<InvalidOperationException>(() => ScreenshotStorageServiceProviderHelper.RegisterServices(new ContainerBuilder(),
                new[] { typeof(Shared.ScreenshotStorage.LocalDisk.LocalDiskScreenshotStorageServiceProvider).Assembly }, "Cloud"));
            Assert.Contains("'Cloud'", exception.Message);
        }

        /// <summary>
        /// The names are sorted so that the asserts do not depend on the order of enumeration.
        /// </summary>
        private static string[] Names(string[] paths) => paths.Select(Path.GetFileName).OrderBy(n => n).ToArray();

        /// <summary>
        /// The first change of that kind for that path (the new entity's, or a delete's old one),
        /// waiting up to 10 s for it; other changes before it are passed over.
        /// </summary>
        private static ScreenshotStorageEntityChanged Next(BlockingCollection<ScreenshotStorageEntityChanged> changes, ScreenshotStorageEntityChange kind, string path)
        {
            // When the timeout cancels, the consuming enumeration throws, so a missing change
            // fails the test instead of hanging it.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                foreach (var change in changes.GetConsumingEnumerable(timeout.Token))
                {
                    Assert.DoesNotContain(".txt", (change.NewEntity ?? change.OldEntity).Path);
                    if (change.Change == kind && (change.NewEntity ?? change.OldEntity).Path == path) return change;
                }
            }
            // Adding is never completed, so the loop ends only by returning or by the timeout's
            // exception, and this line is never reached.
            throw new InvalidOperationException("Unreachable.");
        }
    }
}
