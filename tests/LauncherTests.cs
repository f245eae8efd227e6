/*
 * Drives GameUpdater as LauncherScene builds it against a GameHost that serves a temporary folder,
 * stepping Player.Frame until a condition holds or time runs out. Each test gets its own temporary
 * root. The host serves root/host. XDG_CONFIG_HOME points into root/config, so the launcher's
 * local files land there. Console output goes into a buffer that the assertions search. Tests put
 * files on the host side with Served and on the local side with Local before calling Launch, and
 * Dispose stops the host and deletes the root. The Linux folder name and the Unix execute bit tie
 * these tests to a Linux run.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

// GameUpdater as the start wires it (LauncherScene), against the stand-in host, run by the stand-in player loop.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The game binary's path below both the Served and the Local folders; the missing-file message
    /// in the check test names it as written here.
    /// </summary>
    const string Game = "Kairos_Online_Linux/Kairos_Online.x86_64";

    readonly string root = Directory.CreateTempSubdirectory().FullName;
    readonly StringWriter log = new StringWriter();
    GameHost host;
    GameUpdater updater;

    public LauncherTests()
    {
        // Player keeps its components in a static list, so without this reset the updaters from
        // earlier tests would keep running in this test's frames.
        Player.Reset();
        // On Linux, .NET takes ApplicationData from XDG_CONFIG_HOME, so
        // Application.persistentDataPath, and with it every file the launcher writes, falls under
        // root/config.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        // Debug.Log and Debug.LogError write to the console, so the launcher's messages collect in
        // log for the Contains checks.
        Console.SetOut(log);
        // With the default ports of 0 the host takes free HTTP and UDP ports, so it never needs
        // 8080 or 7777 to be free.
        host = new GameHost(Path.Combine(root, "host"));
    }

    public void Dispose()
    {
        host.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Files here are the ones the host hashes into GameFiles/manifest_Linux.json and serves under
    /// GameFiles/Kairos_Online_Linux/.
    /// </summary>
    string Served(string file) => Path.Combine(root, "host/GameFiles/Kairos_Online_Linux", file);

    /// <summary>
    /// Where the tests expect the launcher's local copy of each served file.
    /// </summary>
    string Local(string file) => Path.Combine(root, "config/unity3d/Calsator/Kairos_Online/GameFiles", file);

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// A serverPort of 0 points the launcher at this test host's own UDP answer.
    /// </summary>
    void Launch(int serverPort = 0) => updater = LauncherScene.Create(host.baseUrl, "127.0.0.1", serverPort == 0 ? host.udpPort : serverPort);

    /// <summary>
    /// Steps at least one frame, then keeps stepping until done holds or the time is up, and
    /// returns done's last value. With done always false it simply runs frames for the given
    /// seconds, each at least 10 ms.
    /// </summary>
    static bool Until(Func<bool> done, double seconds = 10)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        do
            Player.Frame();
        while (!done() && DateTime.UtcNow < end);
        return done();
    }

    /// <summary>
    /// Same form as the host's manifest entries, lowercase hex SHA-256. WriteAllText writes UTF-8
    /// without a byte order mark, so Hash("v1") equals the hash of a file written with "v1".
    /// </summary>
    static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void StartMakesTheGameFolderHidesButtonsAndShowsTheFileHostOffline()
    {
        // Disposing before Launch leaves nothing listening at baseUrl, so the file host reads as
        // offline.
        host.Dispose();
        Launch();
        Until(() => false, 1);
        Assert.True(Directory.Exists(Path.Combine(root, "config/unity3d/Calsator/Kairos_Online")));
        Assert.False(updater.updateButton.gameObject.activeSelf);
        Assert.False(updater.launchButton.gameObject.activeSelf);
        Assert.Equal(("Hors ligne", Color.red), (updater.folderStatusField.text, updater.folderStatusField.color));
    }

    [Fact]
    public void CheckListsMissingAndDifferentFilesAndOffersTheUpdate()
    {
        Write(Served(Game), "jeu");
        Write(Served("Data/level0"), "v2");
        // The local level0 differs from the served one and the game binary has no local copy, so
        // both kinds of mismatch get logged.
        Write(Local("Data/level0"), "v1");
        Launch();
        Assert.True(Until(() => updater.updateButton.gameObject.activeSelf));
        Assert.Equal("Mettre à jour les fichiers de jeu", updater.statusText.text);
        Assert.Contains("Fichier manquant : " + Game, log.ToString());
        Assert.Contains("Fichiers différents : " + Hash("v1") + " // " + Hash("v2"), log.ToString());
        Assert.Equal(("En ligne", Color.green), (updater.folderStatusField.text, updater.folderStatusField.color));
    }

    [Fact]
    public void CheckWithoutAManifestForTheOsOffersNoUpdateUntilTheManifestIsThere()
    {
        // No served file exists yet, so the Kairos_Online_Linux folder is missing and the host
        // answers the manifest with 404.
        Launch();
        Assert.True(Until(() => log.ToString().Contains("Erreur de récupération du manifeste.")));
        Until(() => false, 0.5);
        Assert.False(updater.updateButton.gameObject.activeSelf);
        // Writing the file creates the OS folder, so the manifest now resolves; the button showing
        // up proves the launcher asks again.
        Write(Served("Data/level0"), "niveau");
        Assert.True(Until(() => updater.updateButton.gameObject.activeSelf));
    }

    [Fact]
    public void GameServerShowsOnlineWhileItAnswersAndOfflineOnceStoppedOrSilent()
    {
        Launch();
        Assert.True(Until(() => updater.serverStatusField.text == "En ligne"));
        Assert.Equal(Color.green, updater.serverStatusField.color);

        // Creating and disposing a host yields a UDP port with nothing behind it, while silent
        // takes datagrams but never replies.
        GameHost stopped = new GameHost(Path.Combine(root, "host"));
        stopped.Dispose();
        using UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Drops the first updater, so only the two created next run in the following frames.
        Player.Reset();
        Launch(stopped.udpPort);
        GameUpdater toSilent = LauncherScene.Create(host.baseUrl, "127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint).Port);
        Assert.False(Until(() => updater.serverStatusField.text == "En ligne" || toSilent.serverStatusField.text == "En ligne", 9));
        Assert.Equal(("Hors ligne", Color.red), (updater.serverStatusField.text, updater.serverStatusField.color));
    }

    [Fact]
    public void UpdateDownloadsTheListedFilesMakesTheGameExecutableAndOffersLaunch()
    {
        Write(Served(Game), "#!/bin/sh\n");
        Write(Served("Data/level0"), "niveau");
        Launch();
        Assert.True(Until(() => updater.updateButton.gameObject.activeSelf));
        updater.StartUpdate();
        Assert.True(Until(() => updater.launchButton.gameObject.activeSelf));
        Assert.Equal("#!/bin/sh\n", File.ReadAllText(Local(Game)));
        Assert.Equal("niveau", File.ReadAllText(Local("Data/level0")));
        // The served copy was written without an execute bit, so this bit comes from the update
        // itself.
        Assert.True(File.GetUnixFileMode(Local(Game)).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public void UpdateStopsAtAFileThatTheHostLacksAndCanBeRunAgain()
    {
        Write(Served("Data/level0"), "niveau");
        Launch();
        Assert.True(Until(() => updater.updateButton.gameObject.activeSelf));
        // Deleted after the manifest already listed it, so downloading level0 gets a 404.
        File.Delete(Served("Data/level0"));
        updater.StartUpdate();
        Assert.True(Until(() => updater.updateButton.gameObject.activeSelf));
        Assert.Equal("Erreur téléchargement : level0", updater.statusText.text);
        Assert.False(updater.launchButton.gameObject.activeSelf);
        Assert.False(File.Exists(Local("Data/level0")));

        Write(Served("Data/level0"), "niveau");
        updater.StartUpdate();
        Assert.True(Until(() => updater.launchButton.gameObject.activeSelf));
        Assert.Equal("niveau", File.ReadAllText(Local("Data/level0")));
    }

    [Fact]
    public void UpdateButtonComesBackWhenTheFileHostIsBack()
    {
        Write(Served("Data/level0"), "niveau");
        Launch();
        Assert.True(Until(() => updater.updateButton.gameObject.activeSelf));
        host.Dispose();
        Assert.True(Until(() => updater.folderStatusField.text == "Hors ligne"));
        Assert.Equal("Hors ligne", updater.serverStatusField.text);
        Assert.False(updater.updateButton.gameObject.activeSelf);
        // host.baseUrl is read before host is replaced, so the new host takes the same HTTP and
        // UDP ports the updater already points at.
        host = new GameHost(Path.Combine(root, "host"), new Uri(host.baseUrl).Port, host.udpPort);
        Assert.True(Until(() => updater.updateButton.gameObject.activeSelf));
    }

    [Fact]
    public void LaunchStartsTheGameInItsFolderAndQuitsOrShowsTheError()
    {
        Write(Served(Game), "#!/bin/sh\ntouch lance\n");
        // The local copy matches the served one and is executable, so no update is needed and the
        // launch button shows at once.
        Write(Local(Game), "#!/bin/sh\ntouch lance\n");
        File.SetUnixFileMode(Local(Game), File.GetUnixFileMode(Local(Game)) | UnixFileMode.UserExecute);
        Launch();
        Assert.True(Until(() => updater.launchButton.gameObject.activeSelf));
        Assert.Equal("Aucune mise à jour nécessaire!", updater.statusText.text);
        Assert.False(updater.updateButton.gameObject.activeSelf);

        // With the binary moved away the start fails, and the launcher must stay open and show the
        // error.
        File.Move(Local(Game), Local("ailleurs"));
        updater.LaunchGame();
        Assert.StartsWith("Erreur : ", updater.statusText.text);
        Assert.False(Player.quit);

        File.Move(Local("ailleurs"), Local(Game));
        updater.LaunchGame();
        Assert.True(Player.quit);
        // The script touches lance in its working folder, so the file appearing in
        // Kairos_Online_Linux shows the game ran there; Player.Frame ignores quit, so Until still
        // steps frames.
        Assert.True(Until(() => File.Exists(Local("Kairos_Online_Linux/lance"))));
    }
}
