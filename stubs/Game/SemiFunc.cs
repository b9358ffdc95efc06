// Stand-in for the host game's SemiFunc helpers (global namespace): answers computed from the
// host's state (players, level points, enemies, layer masks, this machine's role).
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    /// <summary>Whether a text field takes the keyboard (the host sets it).</summary>
    public static bool TextInputActive;

    public static bool IsMasterClientOrSingleplayer() => PhotonNetwork.IsMasterClient || !IsMultiplayer();
    public static bool IsMultiplayer() => GameDirector.instance && GameDirector.instance.PlayerList.Count(p => p) > 1;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : null;
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) =>
        PlayerGetList()?.FirstOrDefault(p => p && p.photonView && p.photonView.ViewID == id);

    public static LayerMask LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart", "StaticGrabObject");
    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart");

    public static List<LevelPoint> LevelPointsGetAll() => LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;

    static float NearestPlayer(Vector3 p)
    {
        var players = PlayerGetList()?.Where(a => a && !a.isDisabled).ToList();
        return players == null || players.Count == 0 ? float.MaxValue : players.Min(a => Vector3.Distance(a.transform.position, p));
    }

    // a random level point whose nearest player is between min and max away
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly = false)
    {
        var fits = (LevelPointsGetAll() ?? new List<LevelPoint>()).Where(p => p && !p.Truck)
            .Where(p => { float d = NearestPlayer(p.transform.position); return d >= minDistance && d <= maxDistance; }).ToList();
        return fits.Count == 0 ? null : fits[Random.Range(0, fits.Count)];
    }

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
    {
        return (LevelPointsGetAll() ?? new List<LevelPoint>()).Where(p => p && !p.Truck && Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(p => NearestPlayer(p.transform.position)).FirstOrDefault();
    }

    public static bool RunIsLevel() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    public static bool NoTextInputsActive() => !TextInputActive;

    // places a spawning enemy: at the spot chosen for it, else at a level point away from the players
    public static bool EnemySpawn(Enemy enemy)
    {
        var parent = enemy.EnemyParent;
        Vector3 at;
        if (parent && parent.spawnSpot is Vector3 spot) { at = spot; parent.spawnSpot = null; }
        else
        {
            var point = LevelPointGetPlayerDistance(enemy.transform.position, 15f, 60f) ?? LevelPointGetFurthestFromPlayer(enemy.transform.position, 0f);
            if (!point) return false;
            at = point.transform.position;
        }
        enemy.EnemyTeleported(at);
        return true;
    }

    public static bool EnemyForceLeave(Enemy enemy) => enemy.EnemyParent && enemy.EnemyParent.forceLeave;
    public static void EnemyLeaveStart(Enemy enemy) { if (enemy.EnemyParent) enemy.EnemyParent.forceLeave = false; }
    public static bool EnemySpawnIdlePause() => EnemyDirector.instance && EnemyDirector.instance.spawnIdlePauseTimer > 0f;

    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.FindIndex(p => p && p.Enemy == enemy) : -1;
    public static Enemy EnemyGetFromIndex(int index) =>
        EnemyDirector.instance && index >= 0 && index < EnemyDirector.instance.enemiesSpawned.Count && EnemyDirector.instance.enemiesSpawned[index]
            ? EnemyDirector.instance.enemiesSpawned[index].Enemy : null;
}
