// Stand-in for the host game's level and manager classes (global namespace): LevelGenerator with
// its level points, truck and extraction areas, GameDirector (state, camera shake and impact),
// RunManager, AudioManager, LightManager and PropLight, PostProcessing, AssetManager, MetaManager
// and NetworkManager. They hold and compute plain state.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class LevelPoint : MonoBehaviour { public bool Truck; }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
    /// <summary>Floor rectangles (min x, max x, min z, max z) of the truck and the extraction point.</summary>
    public Rect TruckArea, ExtractionArea;

    public bool InTruck(Vector3 p) => TruckArea.Contains(p.x, p.z);
    public bool InExtraction(Vector3 p) => ExtractionArea.Contains(p.x, p.z);

    public struct Rect
    {
        public float minX, maxX, minZ, maxZ;
        public bool Contains(float x, float z) => x >= minX && x <= maxX && z >= minZ && z <= maxZ;
    }
}

public class CameraShake : MonoBehaviour
{
    public void Shake(float strength, float time) { }
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) { }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public CameraShake CameraShake, CameraImpact;
    public List<PlayerAvatar> PlayerList = new();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted, runsPlayed;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioListener AudioListener;
    public AudioMixerGroup MusicMasterGroup, SoundMasterGroup;
}

public class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public float originalIntensity = 1f;
    public bool levelLight = true, turnedOff;
}

public class LightManager : MonoBehaviour
{
    public static LightManager instance;
    public List<PropLight> propLights = new();
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public class ColorParameter { public Color value = Color.white; }
    public class ColorGrading { public ColorParameter colorFilter = new(); }
    public ColorGrading colorGrading = new();
    /// <summary>The last override of each kind: its strength and when it ends.</summary>
    public readonly Dictionary<string, (float strength, float until, Color colour)> Overrides = new();

    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject owner) =>
        Overrides["vignette"] = (intensity, Time.time + time, color);
    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject owner) =>
        Overrides["saturation"] = (amount, Time.time + time, Color.white);
    public void ContrastOverride(float amount, float speedIn, float speedOut, float time, GameObject owner) =>
        Overrides["contrast"] = (amount, Time.time + time, Color.white);
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public Vector3 physDisabledPosition = new(0f, -500f, 0f);
}

public class MetaManager : MonoBehaviour
{
    public class PlayerColor { public Color color; }
    public static MetaManager instance;
    public List<PlayerColor> colors = new();
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public GameObject playerAvatarPrefab;
}
