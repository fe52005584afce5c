// Stand-in for the rig of the game's player suit model (an asset of the game): each bone with its
// parent, its place and the humanoid bone it stands for, as the suit, the ragdoll and a humanoid
// emote skeleton carry it.
using System.Collections.Generic;
using UnityEngine;

public static class SuitRig
{
    static readonly (string Bone, string Parent, Vector3 Place, HumanBodyBones? Human)[] Rig =
    {
        ("spine", null, new Vector3(0f, 0.95f, 0f), HumanBodyBones.Hips),
        ("thigh.L", "spine", new Vector3(-0.1f, -0.05f, 0f), HumanBodyBones.LeftUpperLeg), ("shin.L", "thigh.L", new Vector3(0f, -0.45f, 0f), HumanBodyBones.LeftLowerLeg),
        ("thigh.R", "spine", new Vector3(0.1f, -0.05f, 0f), HumanBodyBones.RightUpperLeg), ("shin.R", "thigh.R", new Vector3(0f, -0.45f, 0f), HumanBodyBones.RightLowerLeg),
        ("spine.001", "spine", new Vector3(0f, 0.15f, 0f), HumanBodyBones.Spine), ("spine.002", "spine.001", new Vector3(0f, 0.15f, 0f), HumanBodyBones.Chest),
        ("spine.003", "spine.002", new Vector3(0f, 0.15f, 0f), HumanBodyBones.Neck), ("spine.004", "spine.003", new Vector3(0f, 0.2f, 0f), HumanBodyBones.Head),
        ("shoulder.L", "spine.003", new Vector3(-0.08f, 0.1f, 0f), HumanBodyBones.LeftShoulder), ("arm.L_upper", "shoulder.L", new Vector3(-0.12f, 0f, 0f), HumanBodyBones.LeftUpperArm),
        ("arm.L_lower", "arm.L_upper", new Vector3(0f, -0.28f, 0f), HumanBodyBones.LeftLowerArm), ("hand.L", "arm.L_lower", new Vector3(0f, -0.26f, 0f), HumanBodyBones.LeftHand),
        ("shoulder.R", "spine.003", new Vector3(0.08f, 0.1f, 0f), HumanBodyBones.RightShoulder), ("arm.R_upper", "shoulder.R", new Vector3(0.12f, 0f, 0f), HumanBodyBones.RightUpperArm),
        ("arm.R_lower", "arm.R_upper", new Vector3(0f, -0.28f, 0f), HumanBodyBones.RightLowerArm), ("hand.R", "arm.R_lower", new Vector3(0f, -0.26f, 0f), HumanBodyBones.RightHand),
    };

    public static readonly Avatar Humanoid = MakeHumanoid();

    static Avatar MakeHumanoid()
    {
        var avatar = new Avatar { isHuman = true };
        foreach (var bone in Rig) if (bone.Human.HasValue) avatar.humanBones[bone.Human.Value] = bone.Bone;
        return avatar;
    }

    // Makes the rig's bones under the root; returns them by name.
    public static Dictionary<string, Transform> Build(Transform root)
    {
        var bones = new Dictionary<string, Transform>();
        foreach (var bone in Rig)
        {
            var place = new GameObject(bone.Bone).transform;
            place.SetParent(bone.Parent == null ? root : bones[bone.Parent], false);
            place.localPosition = bone.Place;
            bones[bone.Bone] = place;
        }
        return bones;
    }
}
