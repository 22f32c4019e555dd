/*
 * xUnit tests that build throwaway profile and platform libraries under a fresh temp folder for
 * each test and point both static library directories at it. They cover opening, listing, lookup,
 * copying, missing-source detection, platform changes and deletion of device profiles. Helper
 * methods write platform.xml and .profile.xml files with fixed content. Platforms() converts the
 * scanned platforms into the name-to-directory map that the profile methods expect. The
 * constructor prepares each test's root folder, and Dispose deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PlatformManagement.Core;
using ProfileManagement.Core;
using Xunit;

namespace ProfileManagement.Core.Tests
{
    // One class, so that tests sharing the static library settings never run at the same time.
    public class DeviceProfileTests : IDisposable
    {
        private string _root;

        public DeviceProfileTests()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test instance gets its
            // own root folder.
            _root = Path.Combine(Path.GetTempPath(), "pmtests-" + Guid.NewGuid().ToString("N"));
            ProfileManager.ProfileLibraryDirectory = Path.Combine(_root, "library");
            PlatformManager.PlatformLibraryDirectory = Path.Combine(_root, "platforms");
        }

        public void Dispose()
        {
            // Recursive delete of everything the test wrote.
            Directory.Delete(_root, true);
        }

        private string Write(string relativePath, string content)
        {
            string path = Path.Combine(_root, relativePath);
            // Missing parent folders are created first, so helpers can write nested paths in any
            // order.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private string WritePlatform(string folder, string name, string profilesDirectory = null)
        {
            // The optional ProfilesDirectory element lets a platform take its profiles from a
            // folder outside the platform directory.
            string extra = profilesDirectory == null ? "" : "<ProfilesDirectory>" + profilesDirectory + "</ProfilesDirectory>";
            Write(Path.Combine("platforms", folder, "platform.xml"), "<Platform><Name>" + name + "</Name>" + extra + "</Platform>");
            return Path.Combine(_root, "platforms", folder);
        }

        /// <summary>
        /// Each profile gets a sibling skin.swf, names skin.swf and target.dll in its XML, and sets
        /// Screen Width to 240. The helper returns the path of the .profile.xml file.
        /// </summary>
        private string WriteProfile(string folder, string name, string platformFiles, string extra = "")
        {
            Write(Path.Combine(folder, "skin.swf"), "swf");
            return Write(Path.Combine(folder, name + ".profile.xml"),
                "<DeviceProfile><Name>" + name + "</Name><SwfFile>skin.swf</SwfFile><TargetDll>target.dll</TargetDll>" +
                "<DeviceSettings><Screen><Width>240</Width></Screen></DeviceSettings>" +
                "<PlatformFiles>" + platformFiles + "</PlatformFiles>" + extra + "</DeviceProfile>");
        }

        private static Dictionary<string, string> Platforms()
        {
            Dictionary<string, string> platforms = new Dictionary<string, string>();
            foreach (Platform platform in PlatformManager.GetPlatforms())
            {
                // Add throws on a duplicate platform name, unlike the indexer in the example
                // program, so a test with two same-named platforms would fail at this line.
                platforms.Add(platform.Name, platform.DirectoryPath);
            }
            return platforms;
        }

        /// <summary>
        /// Requires one file from Alpha 1.0, bin/a.dll, to be copied into {TARGET_DIR}/bin.
        /// </summary>
        private const string AlphaFiles = "<Platform source=\"Alpha 1.0\"><File source=\"bin/a.dll\" destination=\"{TARGET_DIR}/bin\"/></Platform>";

        [Fact]
        public void OpenReadsProfile()
        {
            string path = WriteProfile("library/phone", "Phone", AlphaFiles, "<Icon>icon.png</Icon>");

            DeviceProfile profile = DeviceProfile.Open(path);

            // The displayed name combines the Name element with the first platform source: "Phone"
            // and "Alpha 1.0" give "Phone (Alpha 1.0)".
            Assert.Equal("Phone (Alpha 1.0)", profile.Name);
            Assert.Equal(path, profile.FilePath);
            // The file paths in the profile resolve against the profile's own folder.
            Assert.Equal(Path.Combine(_root, "library/phone/skin.swf"), profile.SwfFilePath);
            Assert.Equal(Path.Combine(_root, "library/phone/target.dll"), profile.TargetDllPath);
            Assert.Equal(Path.Combine(_root, "library/phone/icon.png"), profile.IconPath);
            Assert.Equal("Screen", profile.DeviceSettings.FirstChild.Name);
            Assert.Equal("240", profile.GetDeviceSetting("Screen/Width"));
            // An absent setting returns null instead of throwing.
            Assert.Null(profile.GetDeviceSetting("Screen/Height"));
        }

        [Fact]
        public void OpenRejectsMissingFileAndNodeAndResolvesProfilePlatform()
        {
            Assert.Throws<ApplicationException>(() => DeviceProfile.Open(Path.Combine(_root, "none.profile.xml")));
            string path = Write("library/bad/bad.profile.xml", "<DeviceProfile><SwfFile>s.swf</SwfFile><TargetDll>t.dll</TargetDll><PlatformFiles/></DeviceProfile>");
            // A profile without DeviceSettings is rejected, and the exception carries exactly this
            // message.
            Assert.Equal("Missing \"DeviceSettings\" node.", Assert.Throws<ApplicationException>(() => DeviceProfile.Open(path)).Message);

            WritePlatform("beta", "Beta 2.0");
            // A "{PROFILE}" source in a profile stored under platforms/beta takes the name of the
            // enclosing platform, giving "Own (Beta 2.0)".
            string own = WriteProfile("platforms/beta/profiles/own", "Own", "<Platform source=\"{PROFILE}\"/>");
            Assert.Equal("Own (Beta 2.0)", DeviceProfile.Open(own).Name);
        }

        [Fact]
        public void GetProfilesListsLibraryAndPlatforms()
        {
            WriteProfile("library/phone", "Phone", AlphaFiles);
            Write("library/broken/broken.profile.xml", "<DeviceProfile>");
            WritePlatform("alpha", "Alpha 1.0");
            WriteProfile("platforms/alpha/profiles/ref", "Ref", AlphaFiles);
            // Beta stores its profiles in the outside folder "elsewhere", not in its own profiles
            // folder.
            WritePlatform("beta", "Beta 2.0", Path.Combine(_root, "elsewhere"));
            WriteProfile("elsewhere/tab", "Tab", AlphaFiles);
            Write("platforms/broken/platform.xml", "<Platform>");

            List<string> names = new List<string>();
            foreach (DeviceProfile profile in ProfileManager.GetProfiles())
            {
                names.Add(profile.Name + "|" + (profile.ParentPlatform == null ? "" : profile.ParentPlatform.Name));
            }
            // Sorting makes the assertion independent of enumeration order.
            names.Sort();

            // The library profile has no parent platform. Ref belongs to Alpha through
            // alpha/profiles, and Tab belongs to Beta through ProfilesDirectory. The broken
            // profile and the broken platform are skipped without failing the listing.
            Assert.Equal(new[] { "Phone (Alpha 1.0)|", "Ref (Alpha 1.0)|Alpha 1.0", "Tab (Beta 2.0)|Beta 2.0" }, names);
        }

        [Fact]
        public void GetProfileFindsByNameOrFolder()
        {
            string path = WriteProfile("library/phone", "Phone", AlphaFiles);
            string other = WriteProfile("loose", "Loose", AlphaFiles);

            Assert.Equal(path, ProfileManager.GetProfile("Phone (Alpha 1.0)").FilePath);
            // Lookup by folder path also works for a folder outside the profile library.
            Assert.Equal(other, ProfileManager.GetProfile(Path.Combine(_root, "loose")).FilePath);
            Assert.Null(ProfileManager.GetProfile("Nothing (Alpha 1.0)"));
        }

        [Fact]
        public void CopyCopiesProfileSwfAndCreatesDirectories()
        {
            DeviceProfile profile = DeviceProfile.Open(WriteProfile("library/phone", "Phone", AlphaFiles,
                "<CreateDirectory><Directory path=\"{FS_ROOT}/shared/empty\"/></CreateDirectory>"));
            string destination = Path.Combine(_root, "library/copy");

            DeviceProfile copy = profile.Copy(destination);

            // The copy is named after the Name element plus ".profile.xml". {FS_ROOT} in
            // CreateDirectory resolves to an "fs" folder inside the destination.
            Assert.Equal(Path.Combine(destination, "Phone.profile.xml"), copy.FilePath);
            Assert.True(File.Exists(Path.Combine(destination, "skin.swf")));
            Assert.True(Directory.Exists(Path.Combine(destination, "fs/shared/empty")));
        }

        /// <summary>
        /// Alpha has one file present and one missing, and Gamma 3.0 is not installed at all.
        /// </summary>
        private const string TwoPlatformFiles =
            "<Platform source=\"Alpha 1.0\"><File source=\"bin/a.dll\" destination=\"{TARGET_DIR}/bin\"/>" +
            "<File source=\"bin/gone.dll\" destination=\"{TARGET_DIR}/bin\"/></Platform>" +
            "<Platform source=\"Gamma 3.0\"><File source=\"g.dll\" destination=\"{TARGET_DIR}\"/></Platform>";

        [Fact]
        public void IdentifyMissingSourcesReportsPlatformsAndFiles()
        {
            Write("platforms/alpha/bin/a.dll", "a");
            WritePlatform("alpha", "Alpha 1.0");
            DeviceProfile profile = DeviceProfile.Open(WriteProfile("library/phone", "Phone", TwoPlatformFiles));
            List<string> missingPlatforms = new List<string>();
            Dictionary<string, List<string>> missingSources = new Dictionary<string, List<string>>();

            profile.IdentifyMissingSources(Platforms(), ref missingPlatforms, ref missingSources);

            // An uninstalled platform is reported by name, and its files are not listed.
            Assert.Equal(new[] { "Gamma 3.0" }, missingPlatforms);
            // Missing files of an installed platform are keyed by that platform's name and listed
            // with their source paths.
            Assert.Equal(new[] { "bin/gone.dll" }, missingSources["Alpha 1.0"]);
        }

        [Fact]
        public void IdentifyMissingSourcesUsesProPlatformAndChecksIncludeFiles()
        {
            // An installed "Alpha 1.0 PRO" satisfies the source "Alpha 1.0".
            WritePlatform("alpha", "Alpha 1.0 PRO");
            Write("platforms/alpha/sys/one.txt", "1");
            DeviceProfile profile = DeviceProfile.Open(WriteProfile("library/phone", "Phone",
                "<Platform source=\"Alpha 1.0\"><Directory source=\"sys\" destination=\"{FS_ROOT}/sys\">" +
                "<Include><File path=\"one.txt\"/><File path=\"two.txt\"/></Include></Directory></Platform>"));
            List<string> missingPlatforms = new List<string>();
            Dictionary<string, List<string>> missingSources = new Dictionary<string, List<string>>();

            profile.IdentifyMissingSources(Platforms(), ref missingPlatforms, ref missingSources);

            Assert.Empty(missingPlatforms);
            // The result is keyed by the installed name "Alpha 1.0 PRO". Each Include entry is
            // checked separately, and the missing one is reported as the directory source joined
            // with the file path using the platform's separator.
            Assert.Equal(new[] { Path.Combine("sys", "two.txt") }, missingSources["Alpha 1.0 PRO"]);
        }

        [Fact]
        public void CopyPlatformFilesCopiesFilesAndReportsProgress()
        {
            Write("platforms/alpha/bin/a.dll", "a");
            WritePlatform("alpha", "Alpha 1.0");
            DeviceProfile profile = DeviceProfile.Open(WriteProfile("library/phone", "Phone", AlphaFiles));
            List<string> messages = new List<string>();
            profile.CopyPlatformFilesProgress += (sender, e) => messages.Add(e.Message);
            string target = Path.Combine(_root, "target");

            string[] used = profile.CopyPlatformFiles(Platforms(), target, Path.Combine(_root, "fsroot"));

            Assert.Equal(new[] { "Alpha 1.0" }, used);
            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "bin/a.dll")));
            Assert.Equal("Scanning files for platform \"Alpha 1.0\"", messages[0]);
            // One platform with one copied file produces exactly two messages, starting with the
            // scan notice.
            Assert.Equal(2, messages.Count);
        }

        [Fact]
        public void CopyPlatformFilesFollowsIncludeAndExcludeIntoFsRoot()
        {
            WritePlatform("alpha", "Alpha 1.0");
            Write("platforms/alpha/sys/keep.txt", "k");
            Write("platforms/alpha/sys/skip.txt", "s");
            Write("platforms/alpha/sys/sub/deep.txt", "d");
            Write("platforms/alpha/sys/tmp/junk.txt", "j");
            Write("platforms/alpha/mod/one.txt", "1");
            Write("platforms/alpha/mod/two.txt", "2");
            DeviceProfile profile = DeviceProfile.Open(WriteProfile("library/phone", "Phone",
                "<Platform source=\"Alpha 1.0\">" +
                "<Directory source=\"sys\" destination=\"{FS_ROOT}/sys\"><Exclude><File path=\"skip.txt\"/><Directory path=\"tmp\"/></Exclude></Directory>" +
                "<Directory source=\"mod\" destination=\"{TARGET_DIR}/mod\"><Include><File path=\"one.txt\"/></Include></Directory></Platform>"));
            string target = Path.Combine(_root, "target");
            string fsRoot = Path.Combine(_root, "fsroot");

            profile.CopyPlatformFiles(Platforms(), target, fsRoot);

            // Exclude drops skip.txt and the whole tmp folder but keeps the sub folder, and
            // Include copies only one.txt from mod. {FS_ROOT} and {TARGET_DIR} map to the fsroot
            // and target arguments.
            Assert.Equal(new[] { "fsroot/sys/keep.txt", "fsroot/sys/sub/deep.txt", "target/mod/one.txt" }, Copied());
        }

        private string[] Copied()
        {
            List<string> files = new List<string>();
            foreach (string folder in new[] { "target", "fsroot" })
            {
                if (Directory.Exists(Path.Combine(_root, folder)))
                {
                    foreach (string file in Directory.GetFiles(Path.Combine(_root, folder), "*", SearchOption.AllDirectories))
                    {
                        // Paths are made relative and use forward slashes, so the expected arrays
                        // match on every operating system. The list is then sorted ordinally.
                        files.Add(Path.GetRelativePath(_root, file).Replace(Path.DirectorySeparatorChar, '/'));
                    }
                }
            }
            files.Sort(StringComparer.Ordinal);
            return files.ToArray();
        }

        [Fact]
        public void CopyPlatformFilesStopsOnCancelAndUnknownPlatform()
        {
            Write("platforms/alpha/bin/a.dll", "a");
            WritePlatform("alpha", "Alpha 1.0");
            DeviceProfile profile = DeviceProfile.Open(WriteProfile("library/phone", "Phone", AlphaFiles));
            // Cancelling at the first progress event aborts the copy with
            // OperationCancelledException before any file is written.
            profile.CopyPlatformFilesProgress += (sender, e) => e.Cancel = true;

            Assert.Throws<OperationCancelledException>(() => profile.CopyPlatformFiles(Platforms(), Path.Combine(_root, "target"), Path.Combine(_root, "fsroot")));
            Assert.Empty(Copied());

            DeviceProfile unknown = DeviceProfile.Open(WriteProfile("library/other", "Other", "<Platform source=\"Gamma 3.0\"/>"));
            ApplicationException ex = Assert.Throws<ApplicationException>(() => unknown.CopyPlatformFiles(Platforms(), Path.Combine(_root, "target"), Path.Combine(_root, "fsroot")));
            // A profile whose platform is not in the map fails with this exact message.
            Assert.Equal("Missing platform \"Gamma 3.0\"", ex.Message);
        }

        [Fact]
        public void UpdatePlatformNameMovesProfileToPlatform()
        {
            Write("platforms/beta/bin/a.dll", "b");
            WritePlatform("beta", "Beta 2.0");
            DeviceProfile profile = DeviceProfile.Open(WriteProfile("library/phone", "Phone", AlphaFiles));
            string target = Path.Combine(_root, "target");

            // The profile XML still names Alpha 1.0, but after the update the copy uses Beta's
            // files, so bin/a.dll contains "b".
            profile.UpdatePlatformName("Beta 2.0");

            Assert.Equal("Beta 2.0", profile.ParentPlatform.Name);
            Assert.Equal(new[] { "Beta 2.0" }, profile.CopyPlatformFiles(Platforms(), target, Path.Combine(_root, "fsroot")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "bin/a.dll")));
        }

        [Fact]
        public void DeleteRemovesLibraryProfileFolder()
        {
            string path = WriteProfile("library/phone", "Phone", AlphaFiles);
            // The read-only file checks that Delete still removes the whole folder.
            File.SetAttributes(Path.Combine(_root, "library/phone/skin.swf"), FileAttributes.ReadOnly);

            DeviceProfile.Open(path).Delete();

            Assert.False(Directory.Exists(Path.Combine(_root, "library/phone")));
        }

        [Fact]
        public void DeleteRefusesVetoAndPlatformProfile()
        {
            DeviceProfile profile = DeviceProfile.Open(WriteProfile("library/phone", "Phone", AlphaFiles));
            // A handler that sets Cancel vetoes the deletion, and its Message becomes the
            // exception text.
            profile.DeletingProfile += (sender, e) => { e.Cancel = true; e.Message = "In use"; };
            Assert.Equal("In use", Assert.Throws<ApplicationException>(() => profile.Delete()).Message);

            WritePlatform("alpha", "Alpha 1.0");
            WriteProfile("platforms/alpha/profiles/ref", "Ref", AlphaFiles);
            // A profile that lives under a platform's profiles folder refuses deletion. The
            // assertions below confirm that neither folder was removed.
            DeviceProfile platformProfile = ProfileManager.GetProfiles(PlatformManager.GetPlatform("Alpha 1.0"))[0];
            Assert.Throws<ApplicationException>(() => platformProfile.Delete());

            Assert.True(Directory.Exists(Path.Combine(_root, "library/phone")));
            Assert.True(Directory.Exists(Path.Combine(_root, "platforms/alpha/profiles/ref")));
        }
    }
}
