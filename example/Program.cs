// The start: it does the engine's part for the launcher's scene under the stand-in engine (stubs/UnityEngine), and no more.
// dotnet run --project example [baseUrl] [serverAddress] [serverPort]; type update or launch to click that button while it shows.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A port argument that is not a number makes int.Parse throw before anything starts.
GameUpdater updater = LauncherScene.Create(
    args.Length > 0 ? args[0] : "http://127.0.0.1:8080/",
    args.Length > 1 ? args[1] : "127.0.0.1",
    args.Length > 2 ? int.Parse(args[2]) : 7777);

ConcurrentQueue<string> clicks = new ConcurrentQueue<string>();
// ReadLine blocks, so a separate thread reads input and hands it to the frame loop through a
// concurrent queue; it stops at end of input.
Task.Run(() =>
{
    for (string line; (line = Console.ReadLine()) != null;)
        clicks.Enqueue(line.Trim());
});

string shown = "";
while (!Player.quit)
{
    Player.Frame();
    string screen = LauncherScene.Screen(updater);
    // Prints only on change, since the loop runs about every 10 ms.
    if (screen != shown)
        Console.WriteLine(shown = screen);
    // One click per frame; a click whose button is hidden is dropped, not kept for later.
    if (clicks.TryDequeue(out string click))
    {
        if (click == "update" && updater.updateButton.gameObject.activeSelf)
            updater.StartUpdate();
        else if (click == "launch" && updater.launchButton.gameObject.activeSelf)
            updater.LaunchGame();
    }
}

public static class LauncherScene
{
    // The player settings and the scene: GameUpdater with its widgets, and its host settings.
    public static GameUpdater Create(string baseUrl, string serverAddress, int serverPort)
    {
        // persistentDataPath is built from these two.
        Application.companyName = "Calsator";
        Application.productName = "Kairos_Launcher";
        GameUpdater updater = new GameUpdater
        {
            statusText = new TMP_Text(),
            updateButton = new Button(),
            launchButton = new Button(),
            downloadSlider = new Slider(),
            serverStatusField = new TMP_Text(),
            folderStatusField = new TMP_Text(),
            baseUrl = baseUrl,
            serverGameFiles = baseUrl + "GameFiles/",
            serverAddress = serverAddress,
            serverPort = serverPort
        };
        updater.downloadSlider.gameObject.SetActive(false);
        return updater;
    }

    // What shows, in one line.
    public static string Screen(GameUpdater updater)
    {
        string screen = "[" + updater.statusText.text + "] Fichiers : " + Field(updater.folderStatusField)
            + " | Serveur : " + Field(updater.serverStatusField);
        if (updater.downloadSlider.gameObject.activeSelf)
            screen += " | " + updater.downloadSlider.value + "/" + updater.downloadSlider.maxValue;
        if (updater.updateButton.gameObject.activeSelf)
            screen += " | (update) Mettre à jour";
        if (updater.launchButton.gameObject.activeSelf)
            screen += " | (launch) Jouer";
        return screen;
    }

    static string Field(TMP_Text field) =>
        field.text + (field.color == Color.green ? " (vert)" : field.color == Color.red ? " (rouge)" : "");
}
