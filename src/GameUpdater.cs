/*
 * Keeps a local copy of the game in step with a web host, then launches it. Start finds the OS and
 * the local folder, then runs CheckHostStatus forever. On the first poll that reaches the host,
 * CheckHostStatus fetches a per-OS JSON manifest and compares its SHA-256 hashes with hashes of
 * the local files; after that it pings the game server over UDP. The flags downloadRequired,
 * downloadInProgress and gameReady decide which buttons the status methods show. The update button
 * calls StartUpdate, which downloads the queued files, sets execute permissions and marks the game
 * ready; the launch button then appears while the UDP server answers.
 */
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine.UI;
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Debug = UnityEngine.Debug;

public class GameUpdater : MonoBehaviour
{
    /// <summary>
    /// Checked with an HTTP GET on every poll, and used as the root of download URLs of the form
    /// GameFiles/{gameName}_{oS}/{file}.
    /// </summary>
    public string baseUrl = "https://game-host.example/";

    private string serverVersionUrl = "https://game-host.example/GameFiles/gameversion.txt";

    /// <summary>
    /// Root of the manifest URL; the enum name is appended, so Windows gives manifest_Windows.json.
    /// </summary>
    public string serverGameFiles = "https://game-host.example/GameFiles/";

    private readonly string gameName = "Kairos_Online";

    private string currentLocalVersion = "";

    private string currentServerVersion = "";

    public TMP_Text statusText;
    public Button updateButton;
    public Button launchButton;
    public Slider downloadSlider;

    public TMP_Text serverStatusField;
    public TMP_Text folderStatusField;

    bool fichiersAccessibles = false;

    /// <summary>
    /// Written by OnReceive from the asynchronous receive callback and read by CheckHostStatus
    /// after the 2-second UDP wait.
    /// </summary>
    public bool serverOnline = false;

    /// <summary>
    /// True only once a server manifest has been parsed, so the update check runs until it first
    /// succeeds and is not repeated afterwards.
    /// </summary>
    bool updatesChecked = false;
    bool downloadRequired = false;
    /// <summary>
    /// Stays true if DownloadFiles stops on an error, which is how StartUpdateCoroutine tells
    /// failure from success.
    /// </summary>
    bool downloadInProgress = false;
    bool gameReady = false;

    public string serverAddress = "game-host.example";
    public int serverPort = 7777;

    private string localGameFolderPath;
    private string localVersionFile;

    /// <summary>
    /// Set only inside GenerateLocalManifestCoroutine, so downloads, permission changes and
    /// launching depend on a manifest having been generated first.
    /// </summary>
    [Tooltip(".../Calsator/Kairos_Online/GameFiles")]
    private string gameFilePath;

    /// <summary>
    /// Holds server manifest keys (relative paths with forward slashes) that are missing locally or
    /// whose hash differs.
    /// </summary>
    private List<string> filesToUpdate = new List<string>();

    private string gameNameOnServer;

    private UdpClient udpClient;
    private IPEndPoint remoteEndPoint;

    /// <summary>
    /// Both manifests map a relative file path to a lowercase hex SHA-256 string, so entries can be
    /// compared as plain strings.
    /// </summary>
    private Dictionary<string, string> serverManifest;
    private Dictionary<string, string> localManifest;

    private OS oS;

    /// <summary>
    /// Non-null while an update runs, so a second StartUpdate call cannot start a parallel
    /// download.
    /// </summary>
    private Coroutine updateCoroutine;

    public enum OS
    {
        Unknown,
        MacOS,
        Windows,
        Linux
    }



    /// <summary>
    /// Any OS family not listed maps to Unknown; with Unknown the manifest URL becomes
    /// manifest_Unknown.json and no permission or launch branch runs.
    /// </summary>
    OS DetectionOS()
    {
        switch (SystemInfo.operatingSystemFamily)
        {
            case OperatingSystemFamily.Windows: return OS.Windows;
            case OperatingSystemFamily.MacOSX: return OS.MacOS;
            case OperatingSystemFamily.Linux: return OS.Linux;
            case OperatingSystemFamily.Other: return OS.Unknown;
        }

        return OS.Unknown;
    }

    void Start()
    {
        updateButton.gameObject.SetActive(false);
        launchButton.gameObject.SetActive(false);


        oS = DetectionOS();
        Debug.Log("1- Système détecté : " + oS);

        localGameFolderPath = GetLocalPath();
        Debug.Log("Chemin d'accès aux fichier du jeu : " + localGameFolderPath);

       StartCoroutine(CheckHostStatus());
    }

    /// <summary>
    /// When persistentDataPath contains the company name but does not end with it, the loop climbs
    /// parent folders until it does; with company C, a path A/C/P becomes A/C. The gameName folder
    /// is then created under that path if it is absent.
    /// </summary>
    private string GetLocalPath()
    {
        string companyName = Application.companyName;
        string persistentDataPathToWork = Application.persistentDataPath;
        if (!persistentDataPathToWork.EndsWith(companyName) && persistentDataPathToWork.Contains(companyName))
        {

            while (!persistentDataPathToWork.EndsWith(companyName))
            {
                print(persistentDataPathToWork);
                persistentDataPathToWork = Directory.GetParent(persistentDataPathToWork).FullName;
            }
        }
        string gameFolderPath = Path.Combine(persistentDataPathToWork, gameName);
        if (!Directory.Exists(gameFolderPath))
        {
            Directory.CreateDirectory(gameFolderPath);
            Debug.Log("Dossier KairosOnline créé à : " + gameFolderPath);
        }
        else
        {
            Debug.Log("Le dossier KairosOnline existe déjà : " + gameFolderPath);
        }

        return gameFolderPath;
    }

    /// <summary>
    /// If the manifest request fails, serverManifest stays null, so CheckHostStatus leaves
    /// updatesChecked false and retries on the next poll.
    /// </summary>
    IEnumerator CheckForUpdates()
    {
        statusText.text = "Vérification des fichiers de jeu";
        string manifestUrl = serverGameFiles + "manifest_" + oS + ".json";

        UnityWebRequest www = UnityWebRequest.Get(manifestUrl);
        yield return www.SendWebRequest();
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Erreur de récupération du manifeste.");
            yield break;
        }

        string json = www.downloadHandler.text;
        serverManifest = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

        Debug.Log("Generation du manifest local");


        // Yielding the nested coroutine waits for it to finish, so localManifest is assigned by
        // the callback before the comparison loop reads it.
        yield return GenerateLocalManifestCoroutine((manifest) => {
            localManifest = manifest;
        });

        filesToUpdate.Clear();

        // The slider is reused to show comparison progress, one step per server entry, with one
        // frame yielded per entry.
        int totalFiles = serverManifest.Count;
        downloadSlider.maxValue = totalFiles;
        downloadSlider.minValue = 0;
        downloadSlider.value = 0;
        downloadSlider.gameObject.SetActive(true);

        Debug.Log("Boucle de contrôle");
        foreach (var kvp in serverManifest)
        {
            downloadSlider.value++;

            // Only server entries are checked; local files absent from the server manifest are
            // neither queued nor removed.
            if (!localManifest.ContainsKey(kvp.Key) || localManifest[kvp.Key] != kvp.Value)
            {
                if (!localManifest.ContainsKey(kvp.Key))
                {
                    print("Fichier manquant : " + kvp.Key);
                }
                else if (localManifest[kvp.Key] != kvp.Value)
                {
                    print("Fichiers différents : " + localManifest[kvp.Key] + " // " + kvp.Value);
                }

                filesToUpdate.Add(kvp.Key);
            }

            yield return null;
        }

        downloadSlider.gameObject.SetActive(false);

        // When nothing differs, gameReady is set, and the launch button appears on the next poll
        // where the UDP server answers.
        if (filesToUpdate.Count > 0)
        {
            statusText.text = "Mettre à jour les fichiers de jeu";
            downloadRequired = true;
            updateButton.gameObject.SetActive(true);
        }
        else
        {
            gameReady = true;
            statusText.text = "Aucune mise à jour nécessaire!";
            Debug.Log("Aucune mise à jour nécessaire !");
        }

    }

    /// <summary>
    /// Windows and Unknown need no permission change and only update the status text.
    /// </summary>
    IEnumerator SetExecutablePermission()
    {
        statusText.text = "Configuration des autorisations";
        switch(oS)
        {
            case OS.MacOS:
                yield return SetExecutablePermissionOnMacOS();
                break;

            case OS.Linux:
                yield return SetExecutablePermissionOnLinux();
                break;
        }
        statusText.text = "Configuration des autorisations terminée";
    }

    public IEnumerator GenerateLocalManifestCoroutine(Action<Dictionary<string, string>> onComplete)
    {
         // The trailing separator matters: the relative path is made by removing this prefix from
         // each full path, so a file at GameFiles/Sub/a.dll gets the key Sub/a.dll.
         gameFilePath = Path.Combine(localGameFolderPath, "GameFiles/");
        Debug.Log(gameFilePath);

        Dictionary<string, string> manifest = new Dictionary<string, string>();

        if (!Directory.Exists(gameFilePath))
            Directory.CreateDirectory(gameFilePath);

        string[] files = Directory.GetFiles(gameFilePath, "*.*", SearchOption.AllDirectories);

        downloadSlider.maxValue = files.Length;
        downloadSlider.minValue = 0;
        downloadSlider.value = 0;
        downloadSlider.gameObject.SetActive(true);

        int counter = 0;

        foreach (string file in files)
        {
            // Backslashes become forward slashes so that keys built on Windows can match the
            // server manifest keys.
            string relativePath = file.Replace(gameFilePath, "").Replace("\\", "/");
            manifest[relativePath] = ComputeHash(file);

            counter++;
            downloadSlider.value = counter;

            // Yields once every 10 files to keep the UI responsive; with 25 files it yields after
            // the 10th and 20th.
            if (counter % 10 == 0)
                yield return null;
        }

        downloadSlider.gameObject.SetActive(false);
        onComplete?.Invoke(manifest);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters with the dashes of BitConverter removed, the format
    /// compared against the server manifest.
    /// </summary>
    private string ComputeHash(string filePath)
    {
        using (SHA256 sha256 = SHA256.Create())
        using (FileStream stream = File.OpenRead(filePath))
        {
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLower();
        }
    }

    /// <summary>
    /// Files are downloaded one after another. The slider runs from 0 to 1 for each file's
    /// progress, and DownloadHandlerFile writes straight to the local path under gameFilePath.
    /// </summary>
    IEnumerator DownloadFiles(List<string> files)
    {
        downloadInProgress = true;

        downloadSlider.minValue = 0;
        downloadSlider.maxValue = 1;

        foreach (var file in files)
        {
            string lastFileName = Path.GetFileName(file);

            string url = baseUrl + "GameFiles/" +gameName+"_"+ oS + "/" + file;
            string localPath = Path.Combine(gameFilePath, file);

            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                www.downloadHandler = new DownloadHandlerFile(localPath);
                www.SendWebRequest();

                downloadSlider.gameObject.SetActive(true);

                while (!www.isDone)
                {
                    float progress = www.downloadProgress;

                    downloadSlider.value = progress;
                    statusText.text = $"{lastFileName} : {(int)(progress * 100)}%";

                    yield return null;
                }

                yield return www;

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Erreur téléchargement : " + lastFileName);
                    Debug.LogError(www.error);
                    statusText.text = "Erreur téléchargement : " + lastFileName;
                    downloadSlider.gameObject.SetActive(false);
                    // Stops at the first failed file, leaving downloadInProgress true and any
                    // later files not fetched.
                    yield break;
                }

                Debug.Log("Mise à jour terminée : " + file);
            }
        }

        downloadSlider.gameObject.SetActive(false);
        statusText.text = "Téléchargement terminé";
        downloadInProgress = false;
    }

    /// <summary>
    /// Hides both buttons at once so the user cannot start a second update or launch during the
    /// download.
    /// </summary>
    public void StartUpdate()
    {
        statusText.text = "Téléchargement en cours...";
        updateButton.gameObject.SetActive(false);
        launchButton.gameObject.SetActive(false);

        if (updateCoroutine == null)
            updateCoroutine = StartCoroutine(StartUpdateCoroutine());
    }

    /// <summary>
    /// After a failure, downloadRequired stays true and gameReady stays false, so
    /// SetFolderAccessOnline shows the update button again on the next poll. A retry downloads the
    /// whole filesToUpdate list again.
    /// </summary>
    IEnumerator StartUpdateCoroutine()
    {
        yield return DownloadFiles(filesToUpdate);
        if (downloadInProgress)
        {
            downloadInProgress = false;
            updateCoroutine = null;
            yield break;
        }
        // gameReady is set even if the permission step could not find the executable, since that
        // step only reports it in the status text.
        yield return SetExecutablePermission();
        gameReady = true;
        updateCoroutine = null;
    }
    /// <summary>
    /// Expects the binary at GameFiles/{gameName}_Linux/{gameName}.x86_64, the same path LaunchGame
    /// starts, and runs chmod +x on it. WaitForExit blocks the main thread until chmod returns.
    /// </summary>
    IEnumerator SetExecutablePermissionOnLinux()
    {
        string gameFolderPath = Path.Combine(gameFilePath, gameName+"_Linux");
        string gameExePath = Path.Combine(gameFolderPath, gameName + ".x86_64");



        if (!File.Exists(gameExePath))
        {
            statusText.text = "Fichier de jeu non trouvé";
            yield break;
        }

        Process process = new Process();
        process.StartInfo.FileName = "/bin/chmod";
        process.StartInfo.Arguments = "+x \"" + gameExePath + "\"";
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.Start();
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
            Debug.Log("Permissions Linux définies avec succès !");
        }
        else
        {
            Debug.LogError("Erreur permissions Linux : " + process.StandardError.ReadToEnd());
        }
    }
    /// <summary>
    /// The bundle name and inner binary path must agree with LaunchGame, which opens
    /// {gameName}_MacOS.app through the open command.
    /// </summary>
    IEnumerator SetExecutablePermissionOnMacOS()
    {
        string gameFolderPath = Path.Combine(gameFilePath, "Kairos_Online_MacOS.app");
        string gameExePath = Path.Combine(gameFolderPath, "Contents/MacOS/Kairos_Online");

        print(gameExePath);


        if (!File.Exists(gameExePath))
        {
            statusText.text = "Fichier de jeu non trouvé";
            yield break;
        }

        Process process = new Process();
        process.StartInfo.FileName = "/bin/chmod";
        process.StartInfo.Arguments = "+x \"" + gameExePath + "\"";
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.Start();
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
            Debug.Log("Permissions définies avec succès !");
        }
        else
        {
            Debug.LogError("Erreur lors de la modification des permissions : " + process.StandardError.ReadToEnd());
        }
    }


    /// <summary>
    /// The launcher quits as soon as the process start call returns without an exception, and also
    /// with Unknown, where nothing is started. On an exception it stays open and shows the message.
    /// </summary>
    public void LaunchGame()
    {
        statusText.text = "Lancement du jeu...";
        string gameFolderPath = Path.Combine(gameFilePath, gameName+"_"+oS);

        try
        {

            switch (oS)
            {
                case OS.MacOS:
                    Process.Start("open", "\"" + gameFolderPath + ".app\"");
                    break;

                case OS.Windows:
                    Process.Start(Path.Combine(gameFolderPath, gameName+".exe"));
                    break;

                case OS.Linux:
                    Process.Start(new ProcessStartInfo(Path.Combine(gameFolderPath, gameName + ".x86_64")) { WorkingDirectory = gameFolderPath, UseShellExecute = false });
                    break;
            }

            Application.Quit();
        }
        catch (Exception ex)
        {
            Debug.LogError("Erreur lors du lancement du jeu : " + ex.Message);
            statusText.text = "Erreur : " + ex.Message;
        }
    }

    /// <summary>
    /// Both statuses start as offline. Each cycle takes the HTTP request time, the update check on
    /// early cycles, the 2-second UDP wait and then a 3-second pause.
    /// </summary>
    IEnumerator CheckHostStatus()
    {
        SetFolderAccessOffline();
        SetServerOffline();

        while (true)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(baseUrl))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {

                    SetFolderAccessOnline();

                    if (!updatesChecked)
                    {
                        yield return CheckForUpdates();

                        // Marks the update check as done only if the manifest was fetched and
                        // parsed.
                        updatesChecked = serverManifest != null;
                    }

                    yield return CheckServerStatus();

                }
                else
                {
                    // If the host cannot be reached, the game server is also treated as offline,
                    // whatever the UDP state was.
                    SetFolderAccessOffline();
                    SetServerOffline();
                    serverOnline = false;
                }
            }

            // serverOnline is not cleared before each ping; it changes only here on HTTP failure
            // or when OnReceive runs.
            if (serverOnline)
            {
                SetServerOnline();
            }
            else
            {
                SetServerOffline();
            }

            yield return new WaitForSeconds(3f);
        }
    }

    /// <summary>
    /// Opens a new UDP client for each poll and sends the ASCII text "ping" to
    /// serverAddress:serverPort. Any reply within the 2-second wait marks the server online, and
    /// the client is then closed.
    /// </summary>
    IEnumerator CheckServerStatus()
    {
        udpClient = new UdpClient();
        udpClient.Connect(serverAddress, serverPort);

        byte[] sendBytes = Encoding.ASCII.GetBytes("ping");
        udpClient.Send(sendBytes, sendBytes.Length);

        remoteEndPoint = new IPEndPoint(IPAddress.Any, serverPort);
        udpClient.BeginReceive(OnReceive, udpClient);

        yield return new WaitForSeconds(2f);

        udpClient.Close();
    }

    /// <summary>
    /// The reply content is not checked; any datagram that EndReceive accepts counts as online, and
    /// any exception marks the server offline.
    /// </summary>
    private void OnReceive(IAsyncResult result)
    {
        try
        {
            ((UdpClient)result.AsyncState).EndReceive(result, ref remoteEndPoint);

            serverOnline = true;
        }
        catch (Exception)
        {
            serverOnline = false;


        }
    }

    /// <summary>
    /// The update button is shown only when files must be updated and no download is running or
    /// finished.
    /// </summary>
    void SetFolderAccessOnline()
    {
        folderStatusField.text = "En ligne";
        folderStatusField.color = Color.green;

        if (!downloadInProgress && !gameReady && downloadRequired)
        {
            updateButton.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Only hides the update button; the flags are kept, so the button comes back once the host is
    /// reachable again.
    /// </summary>
    void SetFolderAccessOffline()
    {
        folderStatusField.text = "Hors ligne";
        folderStatusField.color = Color.red;

        updateButton.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// The launch button needs both a ready local game and a server that answered the UDP ping.
    /// </summary>
    void SetServerOnline()
    {
        serverStatusField.text = "En ligne";
        serverStatusField.color = Color.green;
        if (gameReady)
            launchButton.gameObject.SetActive(true);
    }

    void SetServerOffline()
    {
        serverStatusField.text = "Hors ligne";
        serverStatusField.color = Color.red;

        launchButton.gameObject.SetActive(false);
    }
}
