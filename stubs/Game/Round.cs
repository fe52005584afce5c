// Stand-ins for the game's round and world classes (StartOfRound, RoundManager, TimeOfDay,
// HUDManager, GameNetworkManager, QuickMenuManager, SelectableLevel, DepositItemsDesk,
// AllItemsList, CauseOfDeath, DunGen): plain components that hold the game's state. The methods
// the plug-in patches have small bodies and are kept from inlining, so patches take effect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipping }

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
    public string PlanetName;
    public bool planetHasTime = true;
    public int levelID;
}

public class ScriptableObject : UnityEngine.Object
{
    /// <summary>
    /// Builds the object with new, so T needs a parameterless constructor, unlike Unity's
    /// CreateInstance, which has no new() constraint and has the engine create the instance.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public SelectableLevel currentLevel;
    public Camera activeCamera;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public int randomMapSeed;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool inShipPhase = true;
    public bool isChallengeFile;
    public bool allowLocalPlayerDeath = true;
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
    public Transform elevatorTransform;
    public Transform propsContainer;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public AllItemsList allItemsList;
    public AudioClip playerHitGroundSoft;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PassTimeToNextDay(int connectedPlayersOnServer = 0) { if (TimeOfDay.Instance) TimeOfDay.Instance.daysUntilDeadline--; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAlreadyHeldObjectsClientRpc(NetworkObjectReference[] gObjects, int[] playersHeldBy, int[] itemSlotNumbers, int[] isObjectPocketed, int syncWithClient) { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public float scrapValueMultiplier = 1f;
    private void Awake() => Instance = this;
    // Enemies hear it: every EnemyAI in range is told.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (EnemyAI enemy in FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
            if (Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange) enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public int daysUntilDeadline = 3;
    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    public Image[] itemSlotIconFrames = new Image[4];
    public Image[] itemSlotIcons = new Image[4];
    public TextMeshProUGUI utilitySlotKeyText;
    // The last tip shown, as header and body.
    public string tipHeader, tipBody;
    private void Awake() => Instance = this;
    /// <summary>
    /// Only stores the two texts and ignores the other arguments, while the game's DisplayTip shows
    /// the tip on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") { tipHeader = headerText; tipBody = bodyText; }
    /// <summary>
    /// Empty in this stub, while the game's version updates the health display.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
    public void SetCracksOnVisor(float health) { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public int saveFileNum;
    private void Awake() => Instance = this;

    /// <summary>
    /// Writes a single key, while the game's SaveGame writes the whole save.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame() => ES3.Save("FileGameVers", 1, currentSaveFileName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues() => ES3.DeleteFile(currentSaveFileName);
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() => isMenuOpen = true;
    public void CloseQuickMenu() => isMenuOpen = false;
}

public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();
}

namespace DunGen
{
    public class Dungeon : MonoBehaviour { }
}
