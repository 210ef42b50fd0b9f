// Stand-in for PEAK's game classes; patched methods are not inlined and do their plain work.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public enum BodypartType { Torso }
public class CharacterRefs { public PhotonView view; }
public class LocalizedText : MonoBehaviour { }
public class MainCamera : MonoBehaviour { public static MainCamera instance; private void Awake() => instance = this; }

public class CharacterData
{
  public bool dead, passedOut, fullyPassedOut;
  public float currentStamina = 1f, fallSeconds;
  public Vector3 lastForce;
  public readonly Dictionary<string, float> afflictions = new();
}

public class Character : MonoBehaviour
{
  public static Character localCharacter;
  public static readonly List<Character> AllCharacters = new();
  public CharacterData data = new();
  public CharacterRefs refs = new();
  public bool isBot, isZombie, isScoutmaster;
  public string characterName;
  public PhotonView photonView => GetComponent<PhotonView>();
  public bool IsLocal => photonView == null || photonView.IsMine;
  private void Awake() { refs.view = photonView; AllCharacters.Add(this); }
  private void OnDestroy() => AllCharacters.Remove(this);

  public void RPCA_Fall(float seconds, float delay)
  {
    data.fallSeconds = seconds;
    Console.WriteLine($"{characterName} falls over for {seconds:0.0} s.");
  }

  public void RPCA_AddForceToBodyPart(BodypartType bodypart, Vector3 position, Vector3 force)
  {
    data.lastForce = force;
    Console.WriteLine($"{characterName} is pushed with force {force}.");
  }
}

public class CharacterMovement : MonoBehaviour
{
  public void Land(float fallHeight) => CheckFallDamage(fallHeight);

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void CheckFallDamage(float fallHeight)
  {
    Character character = GetComponent<Character>();
    float injury = Math.Max(0f, (fallHeight - 4f) * 0.04f);
    character.data.afflictions.TryGetValue("Injury", out float current);
    character.data.afflictions["Injury"] = Math.Min(1f, current + injury);
    Console.WriteLine($"{character.characterName} lands from {fallHeight} m: injury +{injury:P0}.");
  }
}

public class MainMenu : MonoBehaviour
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Start() { }
}

public class PauseMenuMainPage : MonoBehaviour
{
  public Button resumeButton;
  private Button m_settingsButton;

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Start() { }
}

public class PauseMenuHandler : MonoBehaviour
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Update()
  {
    if (Input.GetKeyDown(KeyCode.Escape))
      gameObject.SetActive(false);
  }
}

public class CharacterVoiceHandler : MonoBehaviour
{
  private Character m_character;
  private float audioLevel;
  public float AudioLevel => audioLevel;
  private void Awake() => m_character = GetComponent<Character>();
  private void Update() => UpdateAudioLevel();

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void UpdateAudioLevel() => audioLevel = AudioLevels.GetPlayerLevel(m_character.photonView.Owner.UserId);
}

public static class AudioLevels
{
  public static readonly Dictionary<string, float> Levels = new();
  public static float GetPlayerLevel(string userId) => Levels.TryGetValue(userId, out float level) ? level : 0.5f;
}
