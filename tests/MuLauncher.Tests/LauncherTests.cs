/*
 * Unit tests that set fields on the SDKController and ServerController singletons directly, call
 * one launcher helper, and check the result or the file it leaves on disk. The helpers covered are
 * logout, password storage, folder moves, version checks, string checks, query and JSON helpers,
 * and INI reads. Tests that write files delete them in a finally block, so a failed assertion does
 * not leave data behind for the next run. Singleton fields are reset where a later test could read
 * them.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// the launcher keeps its state in singletons
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MuLauncher.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void LogoutClearsTokenAndSelectedServer()
        {
            SDKController sdk = SDKController.Instance;
            // Fields are set directly rather than through a login, so Logout is tested on its own.
            sdk._token = "token";
            ServerController.Instance._selectServerId = "5";
            sdk.Logout();
            Assert.False(sdk.CheckToken());
            // The test expects Logout to clear the selected server as well, not only the token.
            Assert.Equal("", ServerController.Instance._selectServerId);
        }

        [Fact]
        public void RealNamePageGetsTheTokenOverHttps()
        {
            SDKController sdk = SDKController.Instance;
            sdk._token = "token";
            Assert.StartsWith("https://", sdk.GetfcmUrl());
            // The token is put back to empty because the singleton lives on into the other tests.
            sdk._token = "";
        }

        [Fact]
        public void RememberedPasswordIsNotWrittenInPlainText()
        {
            // IsRemember is "true" so the record is written to the file read back below.
            Utils.savePassword(new JObject { { "gameId", "1001" }, { "account", "place_8001" }, { "password", "abc12345" }, { "IsRemember", "true" } });
            try
            {
                string text = File.ReadAllText(Utils.getPasswordPath("1001"));
                // The stored file must not hold the password in readable form.
                Assert.DoesNotContain("abc12345", text);
                // The stored password field decodes back to the original value.
                Assert.Equal("abc12345", Utils.UnprotectPassword(JsonConvert.DeserializeObject<RembPassword>(text).password));
                // A value that was never protected comes back unchanged, so older files that store
                // the password as plain text can still be read.
                Assert.Equal("abc12345", Utils.UnprotectPassword("abc12345"));
            }
            finally
            {
                File.Delete(Utils.getPasswordPath("1001"));
            }
        }

        [Fact]
        public void MoveReplacesTheDestinationOnlyWhenTheSourceExists()
        {
            string src = Path.Combine(Path.GetTempPath(), "move_src"), dst = Path.Combine(Path.GetTempPath(), "move_dst");
            // The source is removed first so the first Move runs with no source folder.
            DirectoryEx.Delete(src, true);
            Directory.CreateDirectory(dst);
            File.WriteAllText(Path.Combine(dst, "old.txt"), "old");
            try
            {
                DirectoryEx.Move(src, dst);
                // With no source folder, the destination and its old file are left as they were.
                Assert.True(File.Exists(Path.Combine(dst, "old.txt")));
                Directory.CreateDirectory(src);
                File.WriteAllText(Path.Combine(src, "new.txt"), "new");
                DirectoryEx.Move(src, dst);
                Assert.False(Directory.Exists(src));
                Assert.True(File.Exists(Path.Combine(dst, "new.txt")));
                // The old file is gone, so the destination is replaced as a whole rather than
                // merged with the source.
                Assert.False(File.Exists(Path.Combine(dst, "old.txt")));
            }
            finally
            {
                DirectoryEx.Delete(dst, true);
            }
        }

        [Fact]
        public void UpdateDetectionFollowsTheLocalVersionFile()
        {
            ServerController server = ServerController.Instance;
            server._modelList = JsonConvert.DeserializeObject<ModelList>(
                "{\"resVer\":\"1.0.1\",\"modData\":[{\"id\":\"9001\",\"gameName\":\"Game9001\",\"gameDataURL\":\"http://host/update.zip\"}]}");
            server._modResVer = server._modelList.resVer;
            // The expected game version is read from the model list just loaded.
            server._gameVersion = new GameVersion { version = server.GetGameVersion("9001") };
            string gameFolder = Utils.getGameFilePath("9001");
            // The game folder is removed so the first check sees no local install.
            if (Directory.Exists(gameFolder)) Directory.Delete(gameFolder, true);
            try
            {
                // With no local version file, the game is reported as needing a download.
                Assert.True(Command.CheckDownload("9001"));
                Command.WriteLocalVersion("9001");
                Assert.False(Command.CheckDownload("9001"));
                Assert.Equal("1.0.1", Utils.getLocalGameVersion("9001").version);
                // The local version matches the expected version, so no update is reported.
                // Raising the expected version to 1.0.2 below makes the check report one.
                Assert.False(server.CheckGameUpdate("9001"));
                server._gameVersion.version = "1.0.2";
                Assert.True(server.CheckGameUpdate("9001"));
            }
            finally
            {
                // The folder exists at this point because WriteLocalVersion created it.
                Directory.Delete(gameFolder, true);
            }
        }

        [Fact]
        public void CheckUpdateComparesVersionsPartByPart()
        {
            // The first argument is the installed version and the second is the newer candidate.
            Assert.True(Command.CheckUpdate("1.0.1", "1.0.2"));
            Assert.False(Command.CheckUpdate("1.0.2", "1.0.1"));
            Assert.False(Command.CheckUpdate("1.0.2", "1.0.2"));
            // Parts are compared as numbers: 9 < 10 gives true, where a text comparison would put
            // "1.10" before "1.9".
            Assert.True(Command.CheckUpdate("1.9", "1.10"));
            // A version with fewer parts counts as older when its shared parts are equal.
            Assert.True(Command.CheckUpdate("1.0", "1.0.1"));
            // An empty version on either side never reports an update.
            Assert.False(Command.CheckUpdate("", "1.0.1"));
            Assert.False(Command.CheckUpdate("1.0.1", ""));
        }

        [Fact]
        public void GetErrorStrReturnsEachSpecialCharacterOnce()
        {
            // Letters, CJK characters, digits and the symbols _ & = - . @ : / all pass, so the
            // result is empty.
            Assert.Equal("", Command.GetErrorStr("uname=玩家_01&pwd=abc-1.2&mail=a@b:/c"));
            // The input has two spaces and two quotes, but each character is returned once, in
            // order of first appearance.
            Assert.Equal(" \"", Command.GetErrorStr("a b\"c d\""));
        }

        [Fact]
        public void SignedQueryIsBuiltInOrderAndHashed()
        {
            Dictionary<string, string> data = new Dictionary<string, string> { { "b", "2" }, { "a", null }, { "c", "3" } };
            // Keys keep insertion order (b, a, c) rather than being sorted, and a null value
            // becomes an empty value.
            Assert.Equal("b=2&a=&c=3", Utils.BuildQuery(data));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utils.Md5("abc", true));
            // The flag only chooses lowercase or uppercase hex for the same digest.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Utils.Md5("abc", false));
        }

        [Fact]
        public void GetHttpJsonWrapsAnObjectAndKeepsAnArray()
        {
            // A single object is wrapped into a one-element array, so callers can always index
            // with [0].
            Assert.Equal("0", Utils.GetHttpJson("{\"status\":0}")[0]["status"].ToString());
            JArray array = Utils.GetHttpJson("[{\"status\":1},{\"status\":2}]");
            Assert.Equal(2, array.Count);
            Assert.Equal("2", array[1]["status"].ToString());
            // Text that is not JSON throws instead of returning an empty array.
            Assert.ThrowsAny<JsonException>(() => Utils.GetHttpJson("<html>"));
        }

        [Fact]
        public void ParseParamDecodesTheQuery()
        {
            JObject json = Utils.ParseParam("http://host/cb?code=200&username=a%20b&token=x%3Dy");
            Assert.Equal("200", (string)json["code"]);
            Assert.Equal("a b", (string)json["username"]);
            // Percent escapes are decoded, so %3D becomes '=' inside the value instead of
            // splitting it.
            Assert.Equal("x=y", (string)json["token"]);
            // A URL with no query gives an empty object, not null.
            Assert.Empty(Utils.ParseParam("http://host/cb"));
        }

        [Fact]
        public void InstallParamsComeFromTheInstallerNameInParamIni()
        {
            string ini = Path.Combine(Path.GetTempPath(), "param_test.ini");
            // The same key in another section and the spaces around '=' check that the read is
            // scoped to the section and that the value is trimmed.
            File.WriteAllText(ini, "[Other]\nInstallName=Wrong_1.exe\n[InstallParam]\nInstallName = Setup_8001.exe\nCMD=\n");
            try
            {
                string name = IniFileUtils.ReadContentValue("InstallParam", "InstallName", ini);
                Assert.Equal("Setup_8001.exe", name);
                // The part after the underscore and before ".exe" becomes the single install
                // parameter.
                Assert.Equal(new List<string> { "8001" }, Utils.GetInstallParams(name));
                Assert.Equal("", IniFileUtils.ReadContentValue("InstallParam", "NETBAR", ini));
                // A missing key and a missing file both read as an empty string, not an error.
                Assert.Equal("", IniFileUtils.ReadContentValue("InstallParam", "InstallName", ini + ".missing"));
                // A name with no underscore part gives an empty list.
                Assert.Empty(Utils.GetInstallParams("Setup.exe"));
                Assert.Empty(Utils.GetInstallParams(""));
            }
            finally
            {
                File.Delete(ini);
            }
        }
    }
}
