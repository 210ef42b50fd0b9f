// The host example: loads the plug-in as BepInEx does; each typed line is a player's action.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
  /// <summary>
  /// Holds the plug-in's object; Start destroys the previous one first, so a restart replaces the
  /// running plug-in instead of adding a second.
  /// </summary>
  private static GameObject _manager;

  /// <summary>
  /// The Twitch server's URL is the second argument, not the first; with fewer than two it is null
  /// and no Twitch settings are written. An action's exception only prints its message, and the
  /// transcript is printed after every line, failed or not.
  /// </summary>
  public static void Main(string[] args)
  {
    Start(Path.Combine("BepInEx", "config"), args.ElementAtOrDefault(1));
    for (string line; (line = Console.ReadLine()) != null && line != "quit";)
    {
      try { Do(line); }
      catch (Exception exception) { Console.WriteLine(exception.Message); }
      Console.WriteLine(GUI.Transcript);
    }
  }

  public static void Start(string configPath, string twitchUrl)
  {
    Object.Destroy(_manager);
    Paths.ConfigPath = configPath;
    Type plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PeakTwitchIntegration.dll")).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
    if (twitchUrl != null)
    {
      var config = new ConfigFile(Path.Combine(configPath, plugin.GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), true);
      config.Bind("Twitch", "Auth URL", string.Empty).Value = twitchUrl;
      config.Bind("Twitch", "API URL", string.Empty).Value = twitchUrl + "/helix";
      config.Bind("Twitch", "EventSub URL", string.Empty).Value = twitchUrl.Replace("http", "ws") + "/ws";
    }

    _manager = new GameObject("BepInEx_Manager");
    // Kept across scene loads, so the menu and level actions do not remove the plug-in.
    Object.DontDestroyOnLoad(_manager);
    _manager.AddComponent(plugin);
    Do("menu");
  }

  public static void Do(string line)
  {
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float Number(int index) => float.Parse(words[index]);
    switch (words.FirstOrDefault())
    {
      case "menu":
        SceneManager.LoadScene("Title");
        new GameObject("MainMenu", typeof(MainMenu));
        break;
      case "level":
        SceneManager.LoadScene("Level");
        // A room exists only with a third word: level Alice leaves InRoom false, level Alice host
        // makes this client master, and level Alice client 300 makes a room where it is not master
        // and PTI_PUSH_FORCE is 300.
        PhotonNetwork.CurrentRoom = words.Length > 2 ? new Room() : null;
        PhotonNetwork.IsMasterClient = words.ElementAtOrDefault(2) == "host";
        if (words.Length > 3)
          PhotonNetwork.CurrentRoom.CustomProperties["PTI_PUSH_FORCE"] = Number(3);
        // LocalPlayer is set to the new character's owner, so IsMine is true for it and false for
        // each teammate, whose Player is a separate object.
        Character.localCharacter = AddCharacter(words[1], Vector3.zero);
        PhotonNetwork.LocalPlayer = Character.localCharacter.photonView.Owner;
        new GameObject("MainCamera", typeof(MainCamera));
        break;
      case "teammate":
        AddCharacter(words[1], new Vector3(Number(2), Number(3), Number(4)));
        break;
      case "pause":
        BuildPauseMenu();
        break;
      case "button":
        Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.gameObject.name == words[1] && b.gameObject.activeInHierarchy)?.onClick.Invoke();
        break;
      case "click":
      case "set":
        // Queues input for the control with that number; click stores null, which still counts,
        // since GUI.Control only checks that an entry exists. Example: set 2 abc def gives control
        // 2 the text abc def.
        GUI.Pending[(int)Number(1)] = words.Length > 2 ? string.Join(' ', words.Skip(2)) : null;
        break;
      case "key":
        Input.Pressed.Add(words[1]);
        break;
      case "land":
        Find(words[1]).GetComponent<CharacterMovement>().Land(Number(2));
        break;
      case "voice":
        // The printed rms is of the last array handed to the Speaker, so changes made to it in
        // place while it is received show; left unchanged, loudness 1 gives about 0.71.
        float[] samples = null;
        for (int frame = 0; frame < 50; frame++)
          Find(words[1]).GetComponent<Speaker>().Receive(new FrameOut<float>(samples = Enumerable.Range(0, 480).Select(i => Number(2) * MathF.Sin(i * 0.13f)).ToArray()));
        Console.WriteLine($"Voice from {words[1]} comes out at {MathF.Sqrt(samples.Average(s => s * s)):0.000} rms.");
        break;
      case "frames":
        for (int frame = 0; frame < Number(1); frame++)
          PlayerLoop.RunFrame();
        break;
      default:
        Console.WriteLine("Unknown action; README.md lists them.");
        return;
    }

    // Two frames follow each known action, so the transcript and the tests see the state after
    // them; unknown words returned above without them.
    PlayerLoop.RunFrame();
    PlayerLoop.RunFrame();
  }

  /// <summary>
  /// First throws when no character has the name; with duplicates, such as two teammates named Dan,
  /// the earliest registered one is returned.
  /// </summary>
  public static Character Find(string name) => Character.AllCharacters.First(c => c.characterName == name);

  private static Character AddCharacter(string name, Vector3 position)
  {
    var character = new GameObject(name, typeof(PhotonView), typeof(Character), typeof(CharacterMovement), typeof(Collider), typeof(Speaker), typeof(CharacterVoiceHandler)).GetComponent<Character>();
    // ViewID and actor number both take the registry count at this moment, so they follow creation
    // order and fix Player.UserId, the key AudioLevels looks up.
    character.photonView.Owner = new Player(name, character.photonView.ViewID = Character.AllCharacters.Count);
    character.transform.position = position;
    character.characterName = name;
    return character;
  }

  private static void BuildPauseMenu()
  {
    var pauseMenu = new GameObject("PauseMenu", typeof(PauseMenuHandler));
    var page = new GameObject("MainPage", typeof(PauseMenuMainPage));
    page.transform.SetParent(pauseMenu.transform, false);
    Button[] buttons = new[] { "Resume", "Settings", "Lobby" }.Select(name =>
    {
      var button = new GameObject(name + "Button", typeof(Button)).GetComponent<Button>();
      var label = new GameObject("Label", typeof(TMP_Text), typeof(LocalizedText));
      button.transform.SetParent(page.transform, false);
      label.transform.SetParent(button.transform, false);
      label.GetComponent<TMP_Text>().text = name.ToUpperInvariant();
      button.onClick.AddListener(() => Console.WriteLine("PEAK: " + name));
      return button;
    }).ToArray();
    // ElementAtOrDefault gives null past either end, so Resume has no up neighbour and Lobby no
    // down neighbour.
    for (int i = 0; i < 3; i++)
      buttons[i].navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = buttons.ElementAtOrDefault(i - 1), selectOnDown = buttons.ElementAtOrDefault(i + 1) };
    buttons[0].onClick.AddListener(() => pauseMenu.SetActive(false));
    page.GetComponent<PauseMenuMainPage>().resumeButton = buttons[0];
    // m_settingsButton is private, so it is set by reflection.
    typeof(PauseMenuMainPage).GetField("m_settingsButton", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page.GetComponent<PauseMenuMainPage>(), buttons[1]);
  }
}
