/*
 * Builds a walk-in shop out of generated Unity objects under one root, keeps its shelves, counter
 * basket and dumpster in step with the plugin's ShopStatus, and draws the immediate-mode shopping
 * UI. The constructor lays out all geometry through BuildLayout. It then adds interaction triggers
 * for the register, the counter basket and each entry of the static Displays table, and product
 * triggers send basket actions through the plugin. Per-frame callers feed state back in:
 * ShowBasket and ShowStock swap visible models, UpdateDumpsterAppearance animates the lid,
 * UpdateAtmosphere drives music and the off-screen basket preview camera, and HandleInput and Draw
 * run the register panel. Generated meshes, materials and textures are cached in dictionaries and
 * collected in signAssets, so Dispose can destroy them together with the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace ZabkowySklep
{
    /// <summary>
    /// Block, RoundPack, Surface, MeshPart, Interaction and Stocked put their objects under root
    /// when no other parent is given, so the root's position is the origin of every local
    /// coordinate below, and destroying root removes that geometry in one call.
    /// </summary>
    internal sealed class ShopView : IDisposable
    {
        /// <summary>
        /// Every preview object is moved to this layer, and it is the only bit in the preview
        /// camera's culling mask, so that camera draws the preview basket and none of the level
        /// around it.
        /// </summary>
        private const int BasketPreviewLayer = 2;

        /// <summary>
        /// Pairs one product's shelf goods group with its sold-out sign; ShowStock always shows
        /// exactly one of the two. Several entries can share an Item, since Insoles is stocked on
        /// two shelf offers.
        /// </summary>
        private sealed class ShelfStock
        {
            internal ProductId Item;
            internal Transform Goods;
            internal Transform Notice;
        }
        private Camera previewCamera;
        private RenderTexture previewTexture;
        private Transform previewContents;
        /// <summary>
        /// Turns true once the preview camera has finished a render into previewTexture, and back
        /// to false whenever the preview contents change or the texture is recreated. It both keeps
        /// the camera enabled (only while false) and decides whether DrawBasketImage shows the
        /// texture.
        /// </summary>
        private bool previewReady;
        /// <summary>
        /// Created with new Mesh by BuildCashier, so Dispose destroys it separately from the root
        /// hierarchy.
        /// </summary>
        private Mesh cashierMesh;
        private CashierEmotes cashierEmotes;
        private Transform basketContents;
        /// <summary>
        /// Basket value and first product last shown on the counter; ShowBasket compares a new
        /// snapshot against both and returns early when neither changed.
        /// </summary>
        private ulong visibleBasket;
        private ProductId visibleBasketFirst;
        /// <summary>
        /// Root-relative dumpster position chosen once by FindDumpsterSpace; DumpsterInside and
        /// DumpsterExit add it to the current root position each time they are read.
        /// </summary>
        private Vector3 dumpsterOffset;
        private Transform binLid;
        private InteractTrigger binTrigger;
        /// <summary>
        /// Starts at the enum's zero value, meaning nothing sold out, which matches the freshly
        /// built shop where all goods show and all signs are hidden.
        /// </summary>
        private ProductId visibleSoldOut;
        /// <summary>
        /// Shared by the camera clear colour and the fill behind the UI image, so an unrendered
        /// preview and a rendered one show the same background.
        /// </summary>
        private static readonly Color PreviewBackground = new Color(0.055f, 0.105f, 0.08f);
        /// <summary>
        /// Called each frame from UpdateAtmosphere with whether the shopping UI can show. The
        /// camera and texture are built the first time the UI becomes visible. A render texture can
        /// lose its contents, so when IsCreated reports false it is recreated and previewReady
        /// cleared to force a new render. The camera stays enabled only until one render has
        /// finished, so an unchanged basket costs no further renders.
        /// </summary>
        private void UpdateBasketPreview(bool visible)
        {
            if (visible && !previewCamera) BuildBasketPreview();
            // Before the first visible frame no camera exists and there is nothing to switch off.
            if (!previewCamera) return;
            if (visible && !previewTexture.IsCreated())
            {
                previewTexture.Create();
                previewReady = false;
            }
            previewCamera.enabled = visible && !previewReady;
        }

        /// <summary>
        /// Builds a second basket under root, filled with clones of the counter models, and an
        /// orthographic camera straight above it that renders into a 256 by 256 texture shown in
        /// the UI.
        /// </summary>
        private void BuildBasketPreview()
        {
            Transform preview = new GameObject("Store basket preview").transform;
            preview.SetParent(root.transform, false);
            // 180 units below the root origin, far under the floor block (which spans local y 0 to
            // 0.09), so the preview basket sits well away from the shop itself.
            preview.localPosition = Vector3.down * 180f;

            previewContents = BuildBasket(preview, Vector3.zero, "Preview basket");
            SetPreviewLayer(preview);

            previewTexture = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32)
            {
                name = "Bummer Mart basket preview",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            previewTexture.Create();

            GameObject cameraObject = new GameObject("Basket overhead camera");
            cameraObject.transform.SetParent(preview, false);
            // 1.2 above the preview basket, looking straight down; the camera's up vector points
            // along -X, so the top edge of the image faces the basket's -X side.
            cameraObject.transform.SetLocalPositionAndRotation(Vector3.up * 1.2f,
                Quaternion.LookRotation(Vector3.down, Vector3.left));
            previewCamera = cameraObject.AddComponent<Camera>();
            previewCamera.enabled = false;
            previewCamera.targetTexture = previewTexture;
            previewCamera.orthographic = true;
            // An orthographic size of 0.365 with aspect 1 gives a 0.73 by 0.73 view, enough for
            // the 0.58 by 0.6 basket with some margin. Near 0.1 and far 1.27 from a camera at 1.2
            // keep heights from 1.1 down to -0.07 relative to the basket, which covers the base at
            // 0 up to the handles at about 0.185 and the products inside.
            previewCamera.orthographicSize = 0.365f;
            previewCamera.aspect = 1f;
            previewCamera.nearClipPlane = 0.1f;
            previewCamera.farClipPlane = 1.27f;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = PreviewBackground;
            // Only the preview layer is drawn, so nothing else in the scene reaches the texture.
            previewCamera.cullingMask = 1 << BasketPreviewLayer;
            previewCamera.useOcclusionCulling = false;
            previewCamera.allowDynamicResolution = false;

            // HDRP takes the clear colour and antialiasing from this component, so the Camera
            // settings above are repeated here; a volume layer mask of 0 keeps scene volumes from
            // changing the preview image.
            HDAdditionalCameraData camera = cameraObject.GetComponent<HDAdditionalCameraData>()
                ?? cameraObject.AddComponent<HDAdditionalCameraData>();
            camera.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            camera.backgroundColorHDR = PreviewBackground;
            camera.volumeLayerMask = 0;
            camera.allowDynamicResolution = false;
            camera.allowDeepLearningSuperSampling = false;
            camera.antialiasing = HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing;

            // ReceiveBasketPreview marks the texture ready after each render of this camera;
            // DisposeBasketPreview removes the handler again.
            RenderPipelineManager.endCameraRendering += ReceiveBasketPreview;
            // Fills the new preview with whatever basket ShowBasket had already placed on the
            // counter before the preview existed.
            RefreshBasketPreview();
        }

        /// <summary>
        /// Rebuilds preview contents from the counter basket models. It must run after ShowBasket
        /// has positioned those models: Instantiate with instantiateInWorldSpace false keeps each
        /// prefab's local position, so every clone lands in the same slot under previewContents
        /// that its source holds on the counter.
        /// </summary>
        private void RefreshBasketPreview()
        {
            if (!previewContents) return;
            foreach (Transform child in previewContents)
            {
                // Destroy takes effect only at the end of the frame, so each old child is
                // deactivated first to vanish at once; the deferral also keeps this enumeration
                // over previewContents valid while children are being destroyed.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            foreach (Product product in Product.Catalog)
            {
                byte level = product.LevelIn(visibleBasket);
                if (level == 0) continue;
                Transform prefab;
                // A product-tier pair is cloned only when ShowBasket has already built and cached
                // a counter model for it; others are skipped.
                if (!basketModels.TryGetValue(product.WithLevel(0, level), out prefab)) continue;
                Transform model = UnityEngine.Object.Instantiate(prefab, previewContents, false);
                // Drops the suffix Instantiate adds to clone names, keeping preview names the same
                // as the counter models.
                model.name = prefab.name;
                // Child 0 is the Package object ShowBasket creates as the first child of each
                // model.
                LayOutPreviewProduct(product.Id, model.GetChild(0));
                SetPreviewLayer(model);
            }
            // Clearing the flag makes the next UpdateBasketPreview enable the camera again, so the
            // new contents render once.
            previewReady = false;
        }

        /// <summary>
        /// Only cans, bottles and upright packets get a new pose for the top-down preview; every
        /// other product returns early and keeps the counter pose.
        /// </summary>
        private static void LayOutPreviewProduct(ProductId item, Transform package)
        {
            switch (item)
            {
                case ProductId.Energy:
                case ProductId.Soda:
                case ProductId.Gum:
                case ProductId.Bandages:
                case ProductId.Water:
                case ProductId.Sparkling:
                case ProductId.Chips:
                case ProductId.Candy:
                case ProductId.Chalk:
                    break;
                default:
                    return;
            }
            // Cans, bottles and packets are vertical products which recline inside the product-aligned carry plane.
            package.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // The combined world bounds of all renderers, taken after the rotation, decide the
            // move: horizontally by the gap between the package pivot and the bounds centre, and
            // vertically by the gap between 0.004 above the parent's height and the lowest point
            // of the bounds. The parent is the model at the contents height, so the lowest point
            // ends up about 0.004 above the contents transform. A package without any MeshRenderer
            // keeps only the rotation.
            MeshRenderer[] parts = package.GetComponentsInChildren<MeshRenderer>();
            if (parts.Length == 0) return;
            Bounds bounds = parts[0].bounds;
            for (int i = 1; i < parts.Length; i++) bounds.Encapsulate(parts[i].bounds);
            package.position += new Vector3(
                package.position.x - bounds.center.x,
                package.parent.position.y + 0.004f - bounds.min.y,
                package.position.z - bounds.center.z);
        }

        /// <summary>
        /// Walks the whole subtree, inactive objects included, moving each object onto the preview
        /// layer. Renderers lose shadows and get unlit material copies, so the preview image does
        /// not depend on any lights around it.
        /// </summary>
        private void SetPreviewLayer(Transform preview)
        {
            foreach (Transform child in preview.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = BasketPreviewLayer;
                MeshRenderer renderer;
                if (!child.TryGetComponent(out renderer)) continue;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.sharedMaterial = PreviewMaterial(renderer.sharedMaterial);
            }
        }

        /// <summary>
        /// Returns a cached HDRP unlit copy of a material that keeps only its colour and colour
        /// map, so the preview shows products at their flat printed colours.
        /// </summary>
        private Material PreviewMaterial(Material source)
        {
            // A missing material is passed through unchanged.
            if (!source) return source;
            Material material;
            if (previewMaterials.TryGetValue(source, out material)) return material;
            Shader shader = Shader.Find("HDRP/Unlit");
            // Without the HDRP unlit shader the original material is kept, and the result is not
            // cached, so the lookup repeats on the next call.
            if (!shader) return source;
            material = new Material(shader) { name = source.name + " basket preview" };
            // Sources that already expose _UnlitColor are read through the unlit property names;
            // all others are read through _BaseColor and _BaseColorMap. A source with neither
            // colour property gets white, and one without the map property gets no texture.
            bool hdrp = source.HasProperty("_UnlitColor");
            string baseColor = hdrp ? "_UnlitColor" : "_BaseColor";
            string baseMap = hdrp ? "_UnlitColorMap" : "_BaseColorMap";
            material.SetColor("_UnlitColor", source.HasProperty(baseColor) ? source.GetColor(baseColor) : Color.white);
            if (source.HasProperty(baseMap)) material.SetTexture("_UnlitColorMap", source.GetTexture(baseMap));
            // One copy per source material serves every piece that shares it; listing the copy in
            // signAssets lets Dispose destroy it.
            previewMaterials.Add(source, material);
            signAssets.Add(material);
            return material;
        }

        /// <summary>
        /// Called by HDRP after every camera render; only the preview camera counts. The flag makes
        /// the next UpdateBasketPreview disable the camera and lets DrawBasketImage show the
        /// finished texture.
        /// </summary>
        private void ReceiveBasketPreview(ScriptableRenderContext context, Camera camera)
        {
            if (camera != previewCamera) return;
            previewReady = true;
        }

        /// <summary>
        /// The handler is removed first, so no render callback runs during teardown. The camera is
        /// detached from the texture before the texture is released and destroyed. The camera
        /// object itself lives under root and is destroyed with it.
        /// </summary>
        private void DisposeBasketPreview()
        {
            RenderPipelineManager.endCameraRendering -= ReceiveBasketPreview;
            if (previewCamera)
            {
                previewCamera.enabled = false;
                previewCamera.targetTexture = null;
            }
            if (!previewTexture) return;
            previewTexture.Release();
            UnityEngine.Object.Destroy(previewTexture);
            previewTexture = null;
        }

        /// <summary>
        /// Builds the cashier from the game's player ragdoll prefab: its bones are copied into a
        /// new skeleton, both arms are lowered, and the pose is baked into a static mesh. The baked
        /// mesh is what is drawn; the copied skeleton is kept only when CashierEmotes.TryCreate
        /// accepts it.
        /// </summary>
        private void BuildCashier()
        {
            // Searches StartOfRound's ragdoll list for the prefab named PlayerRagdoll; the
            // null-conditional chain yields null when StartOfRound or its list is missing.
            GameObject suitPrefab = StartOfRound.Instance?.playerRagdolls?.Find(
                delegate (GameObject prefab) { return prefab && prefab.name == "PlayerRagdoll"; });
            SkinnedMeshRenderer source;
            // Without the prefab, its SkinnedMeshRenderer or a mesh, the shop has no cashier and
            // cashierEmotes stays null, so PlayCashierCue and UpdateCashierPose do nothing.
            if (!suitPrefab || !suitPrefab.TryGetComponent(out source) || !source.sharedMesh)
            {
                Debug.LogWarning("Bummer Mart could not find the stock suit.");
                return;
            }

            GameObject cashier = new GameObject("Cashier");
            cashier.transform.SetParent(root.transform, false);
            cashier.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            GameObject skeleton = new GameObject("Suit skeleton");
            skeleton.transform.SetParent(cashier.transform, false);
            try
            {
                // Seeding the map with the renderer's own transform makes every bone below that
                // object hang under the new skeleton object, instead of the copy walking further
                // up the prefab hierarchy.
                Dictionary<Transform, Transform> copies = new Dictionary<Transform, Transform>
                {
                    { source.transform, skeleton.transform }
                };
                // Each bone in the array is replaced by its copy; CopyBone builds missing
                // ancestors on the way, and the shared map makes parents shared by several bones
                // copy only once.
                Transform[] bones = source.bones;
                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i] = CopyBone(bones[i], copies);
                }
                // The arms are posed on the copies before baking, so the baked mesh shows them
                // lowered; the -1 and 1 mirror the target directions between the left and right
                // side.
                LowerCashierArm(cashier.transform, bones, "L", -1);
                LowerCashierArm(cashier.transform, bones, "R", 1);

                SkinnedMeshRenderer skinned = skeleton.AddComponent<SkinnedMeshRenderer>();
                skinned.sharedMesh = source.sharedMesh;
                skinned.sharedMaterials = source.sharedMaterials;
                skinned.bones = bones;
                // The root bone resolves through the same map, so it reuses the copy made above
                // when it is one of the bones.
                skinned.rootBone = CopyBone(source.rootBone, copies);
                cashierMesh = new Mesh { name = "Cashier suit" };
                // BakeMesh captures the current pose; the cashier is then lifted so its lowest
                // vertex rests at y 0.09, the top of the floor block. A baked mesh whose bounds
                // start at -0.9 puts the cashier at local y 0.99.
                skinned.BakeMesh(cashierMesh);
                cashier.transform.localPosition = new Vector3(
                    -6.36f, 0.09f - cashierMesh.bounds.min.y, 0.92f);

                // A plain MeshFilter and MeshRenderer draw the baked pose. The skinned renderer is
                // disabled and given bounds matching the bake, and both renderers go to
                // CashierEmotes.TryCreate.
                cashier.AddComponent<MeshFilter>().sharedMesh = cashierMesh;
                MeshRenderer visible = cashier.AddComponent<MeshRenderer>();
                visible.sharedMaterials = source.sharedMaterials;

                skinned.enabled = false;
                skinned.localBounds = cashierMesh.bounds;
                cashierEmotes = CashierEmotes.TryCreate(plugin, visible, skinned);
            }
            finally
            {
                // This runs even when a step above throws. Without a CashierEmotes instance the
                // copied skeleton serves no purpose, so it is hidden at once and destroyed, and
                // only the static cashier built so far remains.
                if (cashierEmotes == null)
                {
                    skeleton.SetActive(false);
                    UnityEngine.Object.Destroy(skeleton);
                }
            }
        }

        /// <summary>
        /// Forwarded only when the cashier was created with emotes; otherwise cues are dropped.
        /// </summary>
        internal void PlayCashierCue(CashierCue cue)
        {
            if (cashierEmotes != null) cashierEmotes.Play(cue);
        }

        /// <summary>
        /// No-op without emotes, so callers can call it every frame regardless of how the cashier
        /// was built.
        /// </summary>
        internal void UpdateCashierPose()
        {
            if (cashierEmotes != null) cashierEmotes.UpdatePose();
        }

        /// <summary>
        /// Copies a transform together with its parent chain, memoised in copies so each source
        /// gets exactly one copy. Local position, rotation and scale are copied, so the copied
        /// hierarchy reproduces the source pose. A null source returns null, which also ends the
        /// parent recursion at the top of a hierarchy.
        /// </summary>
        private static Transform CopyBone(Transform source, Dictionary<Transform, Transform> copies)
        {
            if (!source) return null;
            Transform copy;
            if (copies.TryGetValue(source, out copy)) return copy;
            Transform parent = CopyBone(source.parent, copies);
            copy = new GameObject(source.name).transform;
            copy.SetParent(parent, false);
            copy.localPosition = source.localPosition;
            copy.localRotation = source.localRotation;
            copy.localScale = source.localScale;
            copies.Add(source, copy);
            return copy;
        }

        /// <summary>
        /// Finds the upper arm, forearm and hand bones of one side by name; if any is missing, that
        /// arm keeps the source pose. FromToRotation turns each bone so its segment points along a
        /// direction given in cashier space: the upper arm almost straight down (-0.97) with a
        /// little outward and forward lean, then the forearm down and further forward (0.48). The
        /// shoulder turns first, so the elbow and wrist positions read for the second turn already
        /// reflect it when they hang below the shoulder.
        /// </summary>
        private static void LowerCashierArm(Transform cashier, Transform[] bones, string side, int direction)
        {
            Transform shoulder = Array.Find(bones, delegate (Transform bone) { return bone && bone.name == "arm." + side + "_upper"; });
            Transform elbow = Array.Find(bones, delegate (Transform bone) { return bone && bone.name == "arm." + side + "_lower"; });
            Transform wrist = Array.Find(bones, delegate (Transform bone) { return bone && bone.name == "hand." + side; });
            if (!shoulder || !elbow || !wrist) return;
            shoulder.rotation = Quaternion.FromToRotation(
                elbow.position - shoulder.position,
                cashier.TransformDirection(new Vector3(0.18f * direction, -0.97f, 0.12f))) * shoulder.rotation;
            elbow.rotation = Quaternion.FromToRotation(
                wrist.position - elbow.position,
                cashier.TransformDirection(new Vector3(-0.06f * direction, -0.87f, 0.48f))) * elbow.rotation;
        }
        /// <summary>
        /// The counter basket's contents transform must exist before the constructor calls
        /// ShowBasket, which returns early while it is missing.
        /// </summary>
        private void BuildCheckoutBasket()
        {
            basketContents = BuildBasket(root.transform, BasketCenter, "Basket on counter");
        }

        /// <summary>
        /// Builds an open basket of non-solid blocks about 0.58 by 0.6 across and 0.185 high, and
        /// returns an empty contents transform at 0.019, just above the 0.018-high top of the base
        /// block, for callers to place products on.
        /// </summary>
        private Transform BuildBasket(Transform parent, Vector3 position, string name)
        {
            Transform basket = new GameObject(name).transform;
            basket.SetParent(parent, false);
            basket.localPosition = position;

            Color edge = new Color(0.39f, 0.59f, 0.37f);
            Block("Basket base", new Vector3(0f, 0.009f, 0f), new Vector3(0.58f, 0.018f, 0.59f), Dark, false, basket);
            // Seven slats 0.074 apart, centred, span -0.222 to 0.222 across the floor.
            for (int slat = -3; slat <= 3; slat++)
            {
                Block("Basket floor slat", new Vector3(slat * 0.074f, 0.02f, 0f), new Vector3(0.01f, 0.004f, 0.515f), new Color(0.17f, 0.24f, 0.18f), false, basket);
            }
            foreach (int side in new[] { -1, 1 })
            {
                Block("Basket rim", new Vector3(side * 0.291f, 0.156f, 0f), new Vector3(0.025f, 0.025f, 0.6f), edge, false, basket);
                Block("Basket rim", new Vector3(0f, 0.156f, side * 0.293f), new Vector3(0.58f, 0.025f, 0.025f), edge, false, basket);
                Block("Basket handle", new Vector3(0f, 0.176f, side * 0.293f), new Vector3(0.19f, 0.017f, 0.048f), Lime, false, basket);
                // Seven uprights per wall, 0.092 apart on the X walls and 0.088 apart on the Z
                // walls, give the wire-crate look.
                for (int rail = -3; rail <= 3; rail++)
                {
                    Block("Side rail", new Vector3(side * 0.289f, 0.081f, rail * 0.092f), new Vector3(0.013f, 0.148f, 0.016f), edge, false, basket);
                    Block("Cross rail", new Vector3(rail * 0.088f, 0.081f, side * 0.291f), new Vector3(0.016f, 0.148f, 0.013f), edge, false, basket);
                }
            }
            Transform contents = new GameObject("Basket contents").transform;
            contents.SetParent(basket, false);
            contents.localPosition = Vector3.up * 0.019f;
            return contents;
        }

        /// <summary>
        /// Puts the snapshot's basket products on the counter, building each product and tier model
        /// once and reusing it from basketModels afterwards, then refreshes the preview from those
        /// same models.
        /// </summary>
        internal void ShowBasket(ShopStatus snapshot)
        {
            ulong basket = snapshot.Basket;
            // Nothing happens before the counter basket exists, or when neither the basket value
            // nor the first product changed since the last call.
            if (!basketContents || (visibleBasket == basket && visibleBasketFirst == snapshot.FirstBasketAbility)) return;
            visibleBasket = basket;
            visibleBasketFirst = snapshot.FirstBasketAbility;
            // Every cached model is hidden first and only basket products are switched back on, so
            // removed items disappear without being destroyed.
            foreach (Transform model in basketModels.Values) model.gameObject.SetActive(false);
            int count = Product.Count(basket);
            int slot = 0;
            foreach (Product product in BasketProducts(snapshot))
            {
                byte level = product.LevelIn(basket);
                if (level == 0) continue;
                // Cache key: the value WithLevel returns for this product and tier starting from
                // an empty basket, giving one cached model per product and tier.
                ulong key = product.WithLevel(0, level);
                Transform model;
                // First use of this product and tier: a model object with a Package child holding
                // the product geometry, plus a tier plate on the basket's side wall.
                if (!basketModels.TryGetValue(key, out model))
                {
                    model = new GameObject(product.ModelName(level)).transform;
                    model.SetParent(basketContents, false);
                    Transform package = new GameObject("Package").transform;
                    package.SetParent(model, false);
                    // Only the hot dog package is turned 90 degrees about Y; every other package
                    // keeps its shelf orientation.
                    if (product.Id == ProductId.HotDog) package.localRotation = Quaternion.Euler(0f, 90f, 0f);
                    BuildProductModel(product.Id, level, package);
                    Surface("Basket tier", "poziom_" + level, new Vector3(0.307f, 0.102f, 0f),
                        new Vector2(0.098f, 0.048f), Quaternion.Euler(0f, -90f, 0f), false, model);
                    basketModels.Add(key, model);
                }
                // A single item sits centred; with two or more, the first takes -0.143 and each
                // later one +0.143 along the local Z axis. For a basket of two, the first product
                // from BasketProducts lands at -0.143 and the second at +0.143.
                float x = count < 2 ? 0f : (slot == 0 ? -0.143f : 0.143f);
                model.localPosition = new Vector3(0f, 0f, x);
                model.gameObject.SetActive(true);
                slot++;
            }
            // The preview clones copy the positions just set, so this must stay after the
            // placement loop.
            RefreshBasketPreview();
        }

        /// <summary>
        /// World points computed from the current root position plus the dumpster offset. The exit
        /// offset (1.23, 0.16, 0.17) is the same point FindDumpsterSpace tests with a player
        /// capsule, so a spot found by the search has room for a player there.
        /// </summary>
        internal Vector3 DumpsterInside { get { return Position + dumpsterOffset + Vector3.up * 0.17f; } }
        internal Vector3 DumpsterExit { get { return Position + dumpsterOffset + new Vector3(1.23f, 0.16f, 0.17f); } }
        /// <summary>
        /// World position, not root-relative, of a clear walkway in front of the dumpster. Only
        /// FindDumpsterSpace sets it, and only when one of its candidates passes.
        /// </summary>
        internal Vector3 DumpsterPass { get; private set; }

        internal Transform DumpsterModel { get; private set; }

        /// <summary>
        /// Builds the dumpster at the root-relative spot FindDumpsterSpace picks, with a hinged lid
        /// and an interaction zone in front. Floor, sides, walls and lid are solid blocks; braces,
        /// ribs, wheels and the handle have no colliders.
        /// </summary>
        private void BuildDumpster()
        {
            dumpsterOffset = FindDumpsterSpace();
            Transform dumpster = new GameObject("Bummer Mart dumpster").transform;
            DumpsterModel = dumpster;
            dumpster.SetParent(root.transform, false);
            dumpster.localPosition = dumpsterOffset;

            Color steel = new Color(0.24f, 0.32f, 0.19f);
            Block("Dumpster floor", new Vector3(0f, 0.08f, 0f), new Vector3(1.6f, 0.14f, 0.92f), Dark, true, dumpster);
            foreach (int side in new[] { -1, 1 })
            {
                Block("Dumpster side", new Vector3(side * 0.769f, 0.79f, 0f), new Vector3(0.08f, 1.41f, 0.89f), steel, true, dumpster);
                Block("Dumpster wall", new Vector3(0f, 0.79f, side * 0.421f), new Vector3(1.49f, 1.41f, 0.075f), steel, true, dumpster);
                Block("Dumpster brace", new Vector3(0f, 1.43f, side * 0.458f), new Vector3(1.64f, 0.12f, 0.05f), Dark, false, dumpster);
                foreach (int front in new[] { -1, 1 })
                {
                    RoundPack("Dumpster wheel", new Vector3(side * 0.63f, 0.095f, front * 0.36f), new Vector3(0.15f, 0.18f, 0.15f), CanBlack, true, dumpster);
                }
            }
            for (int rib = -2; rib <= 2; rib++)
            {
                Block("Dumpster ribbing", new Vector3(rib * 0.23f, 0.68f, 0.462f), new Vector3(0.066f, 0.85f, 0.043f), Dark, false, dumpster);
            }
            Surface("Waste label", "odpady", new Vector3(0f, 1.08f, 0.492f), new Vector2(0.65f, 0.21f), Quaternion.Euler(0f, 180f, 0f), false, dumpster);

            // The hinge sits at the back top edge (local z -0.477) and the lid block is offset
            // forward by about half its 0.99 depth, so rotating the hinge about X swings the lid
            // up around that back edge.
            binLid = new GameObject("Lid hinge").transform;
            binLid.SetParent(dumpster, false);
            binLid.localPosition = new Vector3(0f, 1.52f, -0.477f);
            Block("Dumpster lid", new Vector3(0f, 0f, 0.483f), new Vector3(1.65f, 0.073f, 0.99f), Dark, true, binLid);
            Block("Lid handle", new Vector3(0f, 0.083f, 0.86f), new Vector3(0.29f, 0.093f, 0.083f), Steel, false, binLid);
            // The zone is given in dumpster-relative coordinates plus the offset, so it stays on
            // the dumpster wherever the search placed it; using it calls plugin.RequestDumpster.
            binTrigger = Interaction("Dumpster interaction", dumpsterOffset + new Vector3(0f, 1.18f, 0.45f),
                new Vector3(1.57f, 1.13f, 0.32f), ShopLanguage.T("Hide : [E]"),
                delegate { plugin.RequestDumpster(); });
        }

        /// <summary>
        /// Tries a fixed list of X positions just outside the +Z side wall, in list order, and
        /// returns the first root-relative spot that has flat floor, room for the body, a standing
        /// spot at the exit point, and a walkway wide enough in front. Trigger colliders are
        /// ignored by every query.
        /// </summary>
        private Vector3 FindDumpsterSpace()
        {
            // The shop's colliders were created and moved this frame; SyncTransforms pushes their
            // transforms into the physics scene so the queries below see them at their new places.
            Physics.SyncTransforms();
            // The Room layer is included, so the shop's own walls and fixtures count as obstacles
            // too.
            int mask = LayerMask.GetMask("Room", "Default", "Colliders", "Terrain", "MiscLevelGeometry");
            PlayerControllerB localPlayer = ShopPlugin.LocalPlayer;
            // The player capsule comes from the local player's controller when there is one; its
            // height is raised to at least 1.85, and 0.36 by 2 is used without a controller.
            float radius = localPlayer && localPlayer.thisController ? localPlayer.thisController.radius : 0.36f;
            float height = localPlayer && localPlayer.thisController ? Mathf.Max(1.85f, localPlayer.thisController.height) : 2f;
            foreach (float candidate in new[] { -5.13f, -6.05f, -4.12f, -3.15f, -2.16f, -1.17f, -0.18f, 0.81f, 1.8f, 2.79f,
                3.78f, 4.4f, -7.24f, 7.7f, 8.65f })
            {
                // z 4.99 sits just beyond the outer face of the +Z side wall, which is centred at
                // 4.41 and 0.18 thick, so its face is at 4.5.
                Vector3 local = new Vector3(candidate, 0f, 4.99f);
                Vector3 world = Position + local;
                RaycastHit floor;
                // Floor probe from 0.75 above the candidate down 1.55, so ground between +0.75 and
                // -0.8 is accepted; surfaces with normal.y under 0.85, steeper than about 32
                // degrees, are rejected.
                if (!Physics.Raycast(world + Vector3.up * 0.75f, Vector3.down, out floor, 1.55f, mask, QueryTriggerInteraction.Ignore)
                    || floor.normal.y < 0.85f)
                {
                    continue;
                }
                // The dumpster is lifted 0.015 off the hit point, and the world height used by the
                // later checks follows it.
                local.y = floor.point.y - Position.y + 0.015f;
                world.y = floor.point.y + 0.015f;
                // The body check box spans 0.1 to 1.56 above the floor and 1.66 by 0.93 across,
                // slightly larger than the dumpster body and lid; starting 0.1 up keeps the floor
                // just found from filling it.
                if (Physics.CheckBox(world + Vector3.up * 0.83f, new Vector3(0.83f, 0.73f, 0.465f),
                        Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                Vector3 roadside = world + new Vector3(1.23f, 0.16f, 0.17f);
                if (!OpenCapsule(roadside, radius, height, mask)) continue;
                // Walkway distances in front, along +Z, start just past the dumpster front plus
                // the player radius and a margin. With radius 0.36 they are 0.93, 1.10, 1.27,
                // 1.44, 1.61 and 1.78; the first where a player fits at the centre and 0.86 to
                // either side wins.
                for (float pass = 0.49f + radius + 0.08f; pass <= 1.85f; pass += 0.17f)
                {
                    Vector3 route = world + new Vector3(0f, 0.13f, pass);
                    if (OpenCapsule(route, radius, height, mask)
                        && OpenCapsule(route + Vector3.left * 0.86f, radius, height, mask)
                        && OpenCapsule(route + Vector3.right * 0.86f, radius, height, mask))
                    {
                        DumpsterPass = route;
                        return local;
                    }
                }
            }
            // When no candidate passes, the last X in the list is used at floor height 0 with no
            // checks, and DumpsterPass keeps its earlier value.
            return new Vector3(8.65f, 0f, 4.99f);
        }

        /// <summary>
        /// True when a standing player fits: the capsule's sphere centres sit at radius and height
        /// minus radius above the feet, so it spans the feet up to height. With radius 0.36 and
        /// height 2 that is 0 to 2.
        /// </summary>
        private static bool OpenCapsule(Vector3 feet, float radius, float height, int mask)
        {
            return !Physics.CheckCapsule(feet + Vector3.up * radius, feet + Vector3.up * (height - radius),
                radius, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Called repeatedly with the latest status; the lid eases toward open while someone is
        /// climbing in and back to closed otherwise. The hint gives occupancy priority over a
        /// pending climb.
        /// </summary>
        internal void UpdateDumpsterAppearance(ShopStatus status)
        {
            if (!binLid || !binTrigger) return;
            Quaternion open = Quaternion.Euler(status.BinPending != 0 ? -59f : 0f, 0f, 0f);
            // RotateTowards moves at most 210 degrees per second of unscaled time, so the full
            // 59-degree swing takes about 0.28 s whatever the time scale.
            binLid.localRotation = Quaternion.RotateTowards(binLid.localRotation, open, 210f * Time.unscaledDeltaTime);
            binTrigger.hoverTip = status.BinOccupant != 0 ? ShopLanguage.T("The dumpster is occupied") :
                status.BinPending != 0 ? ShopLanguage.T("Someone's climbing in") : ShopLanguage.T("Hide : [E]");
        }

        /// <summary>
        /// Mesh cache keyed by name: the builder runs only on the first request, so callers sharing
        /// a name share one mesh and differ only by transform scale (every can, energy or soda,
        /// uses the one under "Can"). Built meshes go to signAssets for Dispose.
        /// </summary>
        private Mesh ProductMesh(string name, Func<Mesh> build)
        {
            Mesh mesh;
            if (productMeshes.TryGetValue(name, out mesh)) return mesh;
            mesh = build();
            productMeshes.Add(name, mesh);
            signAssets.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Places a shared mesh with its scale used as the size; no collider is added and the
        /// caller sets the material.
        /// </summary>
        private GameObject MeshPart(string name, Mesh mesh, Vector3 position, Vector3 size, Quaternion rotation, Transform parent)
        {
            GameObject piece = new GameObject(name);
            piece.transform.SetParent(parent ? parent : root.transform, false);
            piece.transform.SetLocalPositionAndRotation(position, rotation);
            piece.transform.localScale = size;
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>();
            return piece;
        }

        /// <summary>
        /// The material for a texture asset is shared with Surface through the graphics cache.
        /// Smoothness is applied only when the material is first created here, so the first
        /// caller's value sticks for that asset.
        /// </summary>
        private void PrintedPart(string name, Mesh mesh, string asset, Vector3 position, Vector3 size,
            Transform parent, float smoothness, Quaternion rotation)
        {
            Material material;
            if (!graphics.TryGetValue(asset, out material))
            {
                material = ReadGraphic(asset, true);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
                graphics.Add(asset, material);
            }
            MeshPart(name, mesh, position, size, rotation, parent).GetComponent<MeshRenderer>()
                .sharedMaterial = material;
        }

        /// <summary>
        /// Chips and candy share the pouch builder but cache meshes under their own names; the
        /// printed texture changes with the tier through the asset name.
        /// </summary>
        private void SnackPack(byte level, bool candy, Transform parent)
        {
            string kind = candy ? "cukierki" : "chipsy";
            Mesh mesh = ProductMesh(kind, delegate { return ProductGeometry.Pouch(kind, candy); });
            PrintedPart(candy ? "Glow Drops pouch" : "Gravi-Chips pouch", mesh, "folia_" + kind + "_" + level,
                Vector3.zero, candy ? new Vector3(0.046f, 0.218f, 0.108f) : new Vector3(0.057f, 0.305f, 0.121f),
                parent, 0.49f, Quaternion.identity);
        }

        /// <summary>
        /// The lathed body's bottom is 0.15 below center, and rims and lid stack up from that
        /// bottom. With BuildProductModel's center at y 0.16 the bottom is at 0.01; an energy can,
        /// 0.327 tall, gets its lid at 0.337, and a soda can, 0.235 tall, at 0.245.
        /// </summary>
        private void DrinkCan(Vector3 center, bool energy, byte level, Transform parent)
        {
            float height = energy ? 0.327f : 0.235f;
            float diameter = energy ? 0.129f : 0.156f;
            Vector3 bottom = center - Vector3.up * 0.15f;
            Mesh mesh = ProductMesh("Can", delegate { return ProductGeometry.Lathe("Stamped can", CanProfile, 20); });
            PrintedPart(energy ? "Bubster can" : "Slop-Cola can", mesh, (energy ? "puszka_bubster_" : "puszka_srola_") + level,
                bottom, new Vector3(diameter, height, diameter), parent, energy ? 0.32f : 0.51f, Quaternion.identity);
            RoundPack("Bottom rim", bottom + Vector3.up * 0.008f, new Vector3(diameter * 0.89f, 0.014f, diameter * 0.89f), Aluminium, false, parent);
            float top = bottom.y + height;
            Vector3 lid = new Vector3(center.x, top, center.z);
            RoundPack("Silver lid", lid, new Vector3(diameter * 0.94f, 0.012f, diameter * 0.94f), Aluminium, false, parent);
            RoundPack("Embossed lid", lid + new Vector3(0.026f, 0.007f, 0f), new Vector3(0.036f, 0.003f, 0.043f), Steel, true, parent);
            RoundPack("Pull tab", lid + new Vector3(-0.014f, 0.011f, 0f), new Vector3(0.059f, 0.007f, 0.036f), Aluminium, true, parent);
            RoundPack("Pull tab opening", lid + new Vector3(-0.029f, 0.015f, 0f), new Vector3(0.022f, 0.003f, 0.021f), Steel, true, parent);
        }

        /// <summary>
        /// foot is the base of the bottle; ring and cap sit at the top of the scaled height,
        /// coloured by both tier and kind, with the ring at 0.76 of the cap colour.
        /// </summary>
        private void DrinkBottle(Vector3 foot, bool sparkling, byte level, Transform parent = null)
        {
            string kind = sparkling ? "mocnygaz" : "woda";
            Vector2[] outline = sparkling ? SodaBottleProfile : WaterProfile;
            Mesh mesh = ProductMesh(kind, delegate { return ProductGeometry.Lathe(kind, outline, 20); });
            float diameter = sparkling ? 0.162f : 0.128f;
            float height = sparkling ? 0.264f : 0.285f;
            PrintedPart(sparkling ? "Violent Fizz bottle" : "Barely Water bottle", mesh, "butelka_" + kind + "_" + level,
                foot, new Vector3(diameter, height, diameter), parent, 0.56f, Quaternion.identity);
            Color ring = level == 1 ? (sparkling ? new Color(0.27f, 0.62f, 0.28f) : new Color(0.23f, 0.55f, 0.83f))
                : level == 2 ? (sparkling ? new Color(0.76f, 0.79f, 0.21f) : new Color(0.71f, 0.75f, 0.96f))
                : (sparkling ? new Color(0.96f, 0.53f, 0.22f) : new Color(0.15f, 0.83f, 0.78f));
            RoundPack("Tamper ring", foot + Vector3.up * (height - 0.006f), new Vector3(0.063f, 0.01f, 0.063f), ring * 0.76f, false, parent);
            RoundPack("Bottle cap", foot + Vector3.up * (height + 0.01f), new Vector3(0.068f, 0.026f, 0.068f), ring, false, parent);
        }

        /// <summary>
        /// Creates an empty goods container for a product's shelf models and its sold-out sign,
        /// 0.31 times as tall as it is wide and hidden until ShowStock switches it on. Both hang
        /// directly under root, so ShowStock toggles them without touching the fixtures.
        /// </summary>
        private Transform Stocked(ProductId id, Vector3 noticePosition, float width, float yaw = -90f)
        {
            string label = id.ToString();
            Transform goods = new GameObject("Stock - " + label).transform;
            goods.SetParent(root.transform, false);
            Transform notice = new GameObject("Sold out - " + label).transform;
            notice.SetParent(root.transform, false);
            notice.gameObject.SetActive(false);
            Surface("Sold-out sign", "wyprzedane", noticePosition, new Vector2(width, width * 0.31f),
                Quaternion.Euler(0f, yaw, 0f), false, notice);
            stockedDisplays.Add(new ShelfStock { Item = id, Goods = goods, Notice = notice });
            return goods;
        }

        /// <summary>
        /// soldOut is used as a bit set: a display counts as sold out when its ProductId bits
        /// overlap it. Equal values return early, so calling this every frame is cheap.
        /// </summary>
        internal void ShowStock(ProductId soldOut)
        {
            if (visibleSoldOut == soldOut) return;
            visibleSoldOut = soldOut;
            foreach (ShelfStock stock in stockedDisplays)
            {
                bool available = (soldOut & stock.Item) == 0;
                stock.Goods.gameObject.SetActive(available);
                stock.Notice.gameObject.SetActive(!available);
            }
            foreach (KeyValuePair<InteractTrigger, ProductDisplay> trigger in productsByTrigger)
            {
                // Product triggers of sold-out items are deactivated as well, so those items can
                // no longer be added from the shelf.
                trigger.Key.gameObject.SetActive((soldOut & trigger.Value.Item) == 0);
            }
        }

        /// <summary>
        /// The checkout styles derive from heading and copy, so MakeStyles runs first when those
        /// are missing; a non-null moneyInk marks that all three checkout styles exist.
        /// </summary>
        private void SetupCheckoutStyles()
        {
            if (moneyInk != null) return;
            if (title == null) MakeStyles();
            moneyInk = new GUIStyle(heading) { alignment = TextAnchor.MiddleRight, wordWrap = false };
            smallInk = new GUIStyle(copy) { fontSize = 14 };
            tagInk = new GUIStyle(heading) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
        }

        /// <summary>
        /// Compact basket panel at the top right, drawn while the register panel is closed. Width
        /// is at most 324 and leaves 40 free, and the panel sits 24 from the right edge, so on a
        /// 1920-wide virtual screen x is 1920 - 324 - 24 = 1572. The 161-high body grows by the
        /// wrapped height of any feedback text.
        /// </summary>
        private void DrawBasketSummary(float screenWidth)
        {
            SetupCheckoutStyles();
            ShopStatus status = plugin.Status;
            int count = Product.Count(status.Basket);
            int total = Product.Total(status.Basket);
            float width = Mathf.Min(324f, screenWidth - 40f);
            float x = screenWidth - width - 24f;
            string notice = plugin.Feedback;
            float noticeHeight = string.IsNullOrEmpty(notice) ? 0f : smallInk.CalcHeight(new GUIContent(notice), width - 28f) + 10f;
            FillRect(new Rect(x, 24f, width, 161f + noticeHeight), PanelTint);
            FillRect(new Rect(x, 24f, width, 3f), Lime);
            Ink(new Rect(x + 13f, 33f, width - 72f, 28f), ShopLanguage.T("Your basket"), heading, MainInk);
            // Shows the basket's item count against a fixed 2.
            Ink(new Rect(x + width - 58f, 33f, 43f, 28f), count + "/" + 2, moneyInk, QuietInk);
            DrawBasketImage(new Rect(x + 13f, 63f, 111f, 111f));
            DrawBasketAmounts(new Rect(x + 135f, 67f, width - 149f, 104f), status.Balance, total, true);
            if (noticeHeight > 0f) Ink(new Rect(x + 14f, 179f, width - 28f, noticeHeight), notice, smallInk, QuietInk);
        }

        /// <summary>
        /// Full checkout panel. Row heights are measured first, one CheckoutRow per basket product
        /// in BasketProducts order, so the row numbers match the digit keys HandleInput passes to
        /// Remove. The panel is centred horizontally, and its height and vertical position come
        /// from the measured content.
        /// </summary>
        private void DrawRegister(float screenWidth, float screenHeight)
        {
            SetupCheckoutStyles();
            ShopStatus status = plugin.Status;
            int total = Product.Total(status.Basket);
            int count = Product.Count(status.Basket);
            float width = Mathf.Min(760f, screenWidth - 40f);
            // The image side is 29% of the width clamped to 125..214; at width 760 it comes to
            // 220.4, is clamped to 214, and leaves 760 - 214 - 62 = 484 for the rows.
            float imageSize = Mathf.Clamp(width * 0.29f, 125f, 214f);
            float rowWidth = width - imageSize - 62f;
            CheckoutRow[] rows = new CheckoutRow[count];
            int shown = 0;
            float rowHeights = 0f;
            foreach (Product product in BasketProducts(status))
            {
                byte level = product.LevelIn(status.Basket);
                GUIContent description = new GUIContent(product.Description(level, plugin.ProductKeyName(product)));
                float descriptionHeight = smallInk.CalcHeight(description, rowWidth - 28f);
                // Names get at least 25 of height; the 139 taken off leaves room for the tier
                // badge and the price on the name line.
                float nameHeight = Mathf.Max(25f, heading.CalcHeight(new GUIContent(product.Name), rowWidth - 139f));
                CheckoutRow checkoutRow = new CheckoutRow(product, level, description, nameHeight, descriptionHeight);
                rows[shown++] = checkoutRow;
                rowHeights += checkoutRow.Height + 8f;
            }
            // While the shop is open the line counts purchases in status.Ordered against 2;
            // otherwise it says the checkout is locked, and the top strip turns AlertInk.
            string instruction = status.Open
                ? string.Format(ShopLanguage.T("Quota purchases {0}/{1}"), Product.Count(status.Ordered), 2)
                : ShopLanguage.T("Checkout locked until quota is met");
            string notice = plugin.Feedback;
            float noticeHeight = string.IsNullOrEmpty(notice) ? 0f : smallInk.CalcHeight(new GUIContent(notice), width - 48f) + 8f;
            // Content height is the larger of the image column (the image plus 132 for the amounts
            // block beneath it) and the stacked rows; the fixed 135 covers title, instruction,
            // divider and footer.
            float panelContent = Mathf.Max(imageSize + 132f, rowHeights);
            float panelHeight = panelContent + 135f + noticeHeight;
            float x = (screenWidth - width) * 0.5f;
            // The panel sits 31% of the way down the spare height, but never closer than 22 to the
            // top.
            float y = Mathf.Max(22f, (screenHeight - panelHeight) * 0.31f);

            FillRect(new Rect(x, y, width, panelHeight), PanelTint);
            FillRect(new Rect(x, y, width, 4f), status.Open ? Lime : AlertInk);
            Ink(new Rect(x + 22f, y + 12f, width - 44f, 35f), ShopLanguage.T("Checkout basket"), title, MainInk);
            Ink(new Rect(x + 22f, y + 49f, width - 44f, 23f), instruction, smallInk,
                status.Open ? QuietInk : AlertInk);
            FillRect(new Rect(x + 22f, y + 79f, width - 44f, 1f), DividerTint);

            float top = y + 91f;
            float image = x + 22f;
            DrawBasketImage(new Rect(image, top, imageSize, imageSize));
            DrawBasketAmounts(new Rect(image, top + imageSize + 9f, imageSize, 104f), status.Balance, total, false);
            float rowX = image + imageSize + 18f;
            // An empty basket shows a hint row in place of product rows; the row loop below then
            // draws nothing.
            if (count == 0)
            {
                FillRect(new Rect(rowX, top, rowWidth, 94f), RowTint);
                Ink(new Rect(rowX + 14f, top + 14f, rowWidth - 28f, 67f),
                    ShopLanguage.T("Your basket is empty. Pick something from the shelves."),
                    copy, QuietInk);
            }
            float rowY = top;
            for (int i = 0; i < rows.Length; i++)
            {
                CheckoutRow row = rows[i];
                DrawRegisterRow(new Rect(rowX, rowY, rowWidth, row.Height), row, i + 1);
                rowY += row.Height + 8f;
            }

            float footerY = top + panelContent + 5f;
            FillRect(new Rect(image, footerY, width - 44f, 1f), DividerTint);
            // The pay hint appears only when the shop is open, the basket is not empty and the
            // balance covers the total.
            bool affordable = status.Balance >= total;
            if (status.Open && count > 0 && affordable)
            {
                FillRect(new Rect(image, footerY + 9f, 152f, 27f), Lime);
                Ink(new Rect(image, footerY + 9f, 152f, 27f), ShopLanguage.T("[E / Enter] Pay"), tagInk, PanelTint);
            }
            Ink(new Rect(x + width - 184f, footerY + 10f, 162f, 25f), ShopLanguage.T("[Esc] Close"), moneyInk, QuietInk);
            if (noticeHeight > 0f) Ink(new Rect(image, footerY + 37f, width - 44f, noticeHeight), notice, smallInk, QuietInk);
        }
        /// <summary>
        /// Row layout: a 3-wide tier strip on the left, the tier badge, name and right-aligned
        /// price on the first line, the wrapped description 17 below the name, and the remove hint
        /// in the bottom 25. index is 1-based to match the digit keys.
        /// </summary>
        private void DrawRegisterRow(Rect area, CheckoutRow row, int index)
        {
            FillRect(area, RowTint);
            Color tier = GradeColor(row.Level);
            FillRect(new Rect(area.x, area.y, 3f, area.height), tier);
            FillRect(new Rect(area.x + 12f, area.y + 11f, 31f, 24f), tier);
            Ink(new Rect(area.x + 12f, area.y + 11f, 31f, 24f), Product.LevelLabel(row.Level), tagInk, PanelTint);
            Ink(new Rect(area.x + 49f, area.y + 11f, area.width - 139f, row.NameHeight), row.Item.Name, heading, MainInk);
            Ink(new Rect(area.xMax - 85f, area.y + 10f, 73f, 25f), ShopLanguage.Amount(row.Item.Price(row.Level), true), moneyInk, MainInk);
            float bodyY = area.y + 17f + row.NameHeight;
            Ink(new Rect(area.x + 14f, bodyY, area.width - 28f, row.DescriptionHeight), row.Description.text, smallInk, QuietInk);
            Ink(new Rect(area.x + 14f, area.yMax - 25f, area.width - 28f, 24f), string.Format(ShopLanguage.T("[{0}] Remove"), index), smallInk, MainInk);
        }

        /// <summary>
        /// Shows total and what remains after paying; a negative remainder is shown as its absolute
        /// value under "Short by" in AlertInk. With a balance of 40 and a total of 55, after is -15
        /// and the panel reads Short by 15. The compact form drops the balance line and moves the
        /// total up to 1 below the top.
        /// </summary>
        private void DrawBasketAmounts(Rect area, long balance, int total, bool compact)
        {
            long after = balance - total;
            if (!compact)
            {
                Ink(new Rect(area.x, area.y, area.width - 81f, 24f), ShopLanguage.T("Balance"), smallInk, QuietInk);
                Ink(new Rect(area.xMax - 99f, area.y, 99f, 24f), ShopLanguage.Amount(balance, false), moneyInk, MainInk);
            }
            float totalY = area.y + (compact ? 1f : 27f);
            Ink(new Rect(area.x, totalY, area.width, 23f), ShopLanguage.T("Total"), smallInk, QuietInk);
            Ink(new Rect(area.x, totalY + 17f, area.width, 25f), ShopLanguage.Amount(total, false), moneyInk, MainInk);
            FillRect(new Rect(area.x, totalY + 43f, area.width, 1f), DividerTint);
            Ink(new Rect(area.x, totalY + 47f, area.width, 23f), after < 0 ? ShopLanguage.T("Short by") : ShopLanguage.T("After payment"), smallInk,
                after < 0 ? AlertInk : QuietInk);
            Ink(new Rect(area.x, totalY + 65f, area.width, 25f), ShopLanguage.Amount(Math.Abs(after), false), moneyInk,
                after < 0 ? AlertInk : Bright);
        }

        /// <summary>
        /// The background is always filled, but the texture is drawn only after a render has
        /// completed, so the panel never shows an uncreated texture or outdated contents while a
        /// refresh waits for its next render.
        /// </summary>
        private void DrawBasketImage(Rect area)
        {
            FillRect(area, PreviewBackground);
            if (previewReady && previewTexture)
            {
                GUI.DrawTexture(area, previewTexture, ScaleMode.StretchToFill, false);
            }
        }

        /// <summary>
        /// Tints the shared white texture through GUI.color and restores the previous colour, so
        /// later GUI calls are not tinted.
        /// </summary>
        private static void FillRect(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// The same GUIStyle objects serve many labels, so the text colour is set for this label
        /// only and put back afterwards.
        /// </summary>
        private static void Ink(Rect rect, string text, GUIStyle style, Color color)
        {
            Color previous = style.normal.textColor;
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
            style.normal.textColor = previous;
        }

        /// <summary>
        /// Tiers run 1 to 3 and map to indices 0 to 2; level 0 or a level above 3 falls outside the
        /// array.
        /// </summary>
        private static Color GradeColor(byte level)
        {
            return GradeColors[level - 1];
        }
        /// <summary>
        /// Posters, floor stickers, an entrance clock and two ceiling vents; all pieces are
        /// non-solid.
        /// </summary>
        private void BuildShopDecorations()
        {
            Sign("Delivery notice", "plakat_dostawa", new Vector3(-3.65f, 2.84f, -4.252f), 1.27f, 1.1f, 180f);
            Sign("Loyalty notice", "plakat_punkty", new Vector3(-0.94f, 2.8f, 4.252f), 1.58f, 1.28f, 0f);

            Sign("Customer notice", "naklejka_kolejka", new Vector3(-5.305f, 0.36f, 1.13f), 1.3f, 0.2f, -90f);
            Sign("Opening hours", "godziny", new Vector3(7.022f, 0.73f, -3.2f), 1.08f, 0.24f, -90f);
            Transform clock = new GameObject("Entrance clock").transform;
            clock.SetParent(root.transform, false);
            clock.SetLocalPositionAndRotation(new Vector3(6.775f, 3.91f, 0f), Quaternion.Euler(0f, 90f, 0f));
            Block("Clock housing", Vector3.zero, new Vector3(0.54f, 0.46f, 0.085f), Dark, false, clock);
            Surface("Clock display", "zegar", new Vector3(0f, 0f, -0.044f), new Vector2(0.47f, 0.32f), Quaternion.identity, false, clock);

            foreach (int side in new[] { -1, 1 })
            {
                // The vents sit at z = ±3.15.
                float z = side * 3.15f;
                Block("Vent housing", new Vector3(2.15f, 4.15f, z), new Vector3(0.73f, 0.12f, 0.49f), Dark, false);
                for (int louvre = -2; louvre <= 2; louvre++)
                {
                    Block("Vent louvre", new Vector3(2.15f + louvre * 0.112f, 4.0759997f, z), new Vector3(0.047f, 0.038f, 0.36f), Steel, false);
                }
            }
        }

        /// <summary>
        /// Interior and facade cladding for both long walls, the back wall and the entrance, drawn
        /// as lit graphics and thin non-solid blocks placed against the walls built by BuildLayout.
        /// </summary>
        private void BuildWallDetails()
        {
            float facade = 7.015f;
            foreach (int side in new[] { -1, 1 })
            {
                float wall = side * 3.28f;
                Surface("Storefront cladding", "blacha", new Vector3(facade, 0.54f, wall), new Vector2(2.43f, 1.06f),
                    Quaternion.Euler(0f, -90f, 0f), true);
                Block("Facade post", new Vector3(facade, 1.75f, side * 4.4f), new Vector3(0.13f, 3.48f, 0.13f), Steel, false);
                Block("Entrance corner", new Vector3(facade + 0.03f, 1.76f, side * 2.13f), new Vector3(0.18f, 3.48f, 0.13f), Lime, false);
                Block("Steel wainscot", new Vector3(facade + 0.018f, 0.24f, wall), new Vector3(0.05f, 0.45f, 2.44f), Aubergine, false);
                float sideZ = side * 4.31f;
                Quaternion sideRotation = Quaternion.Euler(0f, side < 0 ? 180f : 0f, 0f);
                // Seven 2-wide sections per side, centred at x -6, -4, ... 6, each with a tile
                // band below and a panel band above; SidePanel cuts them around the +Z side
                // window.
                for (int section = 0; section < 7; section++)
                {
                    float x = -6f + 2f * section;
                    SidePanel("Wall tiles", "kafle", x, 1.11f, sideZ, 2.04f, sideRotation, side);
                    SidePanel("Wall panels", "lamela", x, 3.18f, sideZ, 2.03f, sideRotation, side);
                }
                // The -Z side has no window, so its bumper runs the full interior length.
                if (side < 0)
                {
                    SideBumper(-6.775f, 6.775f, sideZ);
                }
                else
                {
                    // Keep the bumper on the panelled parts either side of the side window.
                    SideBumper(-6.775f, SideWindowStart, sideZ);
                    SideBumper(SideWindowEnd, 6.775f, sideZ);
                }
                Block("Wall baseboard", new Vector3(0f, 0.16f, sideZ), new Vector3(13.8f, 0.16f, 0.07f), Dark, false);
            }

            // Five 1.78-wide blocks centred at z -3.56 to 3.56 cover 8.9 of the back wall.
            for (int block = -2; block <= 2; block++)
            {
                float z = block * 1.78f;
                Surface("Back wall tiles", "kafle", new Vector3(-6.81f, 1.11f, z), new Vector2(1.78f, 2.04f),
                    Quaternion.Euler(0f, -90f, 0f), true);
                Surface("Back wall panels", "lamela", new Vector3(-6.81f, 3.18f, z), new Vector2(1.78f, 2.03f),
                    Quaternion.Euler(0f, -90f, 0f), true);
            }

            Block("Checkout wall trim", new Vector3(-6.805f, 2.15f, 0f), new Vector3(0.07f, 0.11f, 8.55f), Aubergine, false);
            Block("Left container trim", new Vector3(-1.55f, 2.15f, -4.84f), new Vector3(10.9f, 4.1f, 0.68f), Steel, true);
            Block("Upper frame", new Vector3(facade + 0.014f, RoofBottom + 0.08f, 0f), new Vector3(0.17f, 0.15f, HalfWidth * 2f), Dark, false);
            Block("Entrance awning", new Vector3(facade + 0.25f, DoorHeight + 0.07f, 0f), new Vector3(0.62f, 0.19f, 8.96f), Aubergine, false);
            Block("Awning trim", new Vector3(facade + 0.57f, DoorHeight + 0.08f, 0f), new Vector3(0.055f, 0.07f, 8.77f), Lime, false);
            Block("Sign backing", new Vector3(7.574f, 3.98f, 0f), new Vector3(0.152f, 0.72f, 4.57f), Dark, false);
            Surface("Bummer Mart doormat", "wycieraczka", new Vector3(5.68f, 0.096f, 0f),
                new Vector2(3.1f, 1.68f), Quaternion.Euler(90f, -90f, 0f), true);
        }

        /// <summary>
        /// Blister card with two batteries at z ±0.054; the tier colour shows on the seam and on
        /// the ring around each battery.
        /// </summary>
        private void BatteryPack(Vector3 pack, byte level, Transform parent = null)
        {
            Color tier = GradeColor(level);
            Block("Dimacell blister card", pack - Vector3.right * 0.049f, new Vector3(0.014f, 0.33f, 0.247f), new Color(0.24f, 0.16f, 0.29f), false, parent);
            RoundPack("Hanging slot", pack + new Vector3(-0.04f, 0.148f, 0f), new Vector3(0.007f, 0.011f, 0.057f), CanBlack, true, parent);
            Surface("Blister label", "etykieta_durnacela", pack + new Vector3(-0.041f, 0.094f, 0f),
                new Vector2(0.232f, 0.076f), Quaternion.Euler(0f, -90f, 0f), true, parent);
            Block("Blister seam", pack + new Vector3(-0.039f, -0.052f, 0f), new Vector3(0.01f, 0.2f, 0.2f), Color.Lerp(tier, Aluminium, 0.48f), false, parent);
            foreach (int row in new[] { -1, 1 })
            {
                Vector3 foot = pack + new Vector3(0.038f, -0.045f, 0.054f * row);
                RoundPack("Black battery casing", foot, new Vector3(0.082f, 0.156f, 0.082f), CanBlack, false, parent);
                RoundPack("Copper cap", foot + Vector3.up * 0.093f, new Vector3(0.082f, 0.044f, 0.082f), Copper, false, parent);
                RoundPack("Edition ring", foot + Vector3.up * 0.057f, new Vector3(0.084f, 0.024f, 0.084f), tier, false, parent);
                RoundPack("Positive battery terminal", foot + Vector3.up * 0.123f, new Vector3(0.034f, 0.022f, 0.034f), Aluminium, false, parent);
                RoundPack("Negative battery terminal", foot - Vector3.up * 0.077f, new Vector3(0.08f, 0.012f, 0.08f), Aluminium, false, parent);
                Block("Vertical plus stroke", foot + new Vector3(0.041f, 0.026f, 0f), new Vector3(0.0025f, 0.026f, 0.004f), Cream, false, parent);
                Block("Horizontal plus stroke", foot + new Vector3(0.040f, 0.026f, 0f), new Vector3(0.0025f, 0.004f, 0.025f), Cream, false, parent);
            }
        }

        /// <summary>
        /// Three tier lanes across the freezer, each with a sign, a cone on the +X side of the lane
        /// and a bar on the -X side; dividers sit halfway between neighbouring lanes.
        /// </summary>
        private void FillIceCreamFreezer(float x, float z, Transform stock)
        {
            Block("Freezer rim", new Vector3(x, 1.105f, z + 0.45f), new Vector3(2.4f, 0.1f, 0.09f), Aluminium, false);
            for (byte level = 1; level <= Product.LevelCount; level++)
            {
                float lane = FreezerLaneX(level);
                if (level < 3)
                {
                    // FreezerLaneX puts lanes 0.74 apart, so with FreezerX 4.48 the dividers sit
                    // at 4.85 and 4.11.
                    Block("Freezer divider", new Vector3((lane + FreezerLaneX((byte)(level + 1))) * 0.5f, 1.1f, z), new Vector3(0.032f, 0.089f, 0.86f), Aluminium, false);
                }
                LevelSign(level, new Vector3(lane, FloorTop + 1.015f, z + 0.499f), 180f, stock);
                Vector3 coneCenter = new Vector3(lane + 0.105f, 1.17f, z - 0.06f);
                IceCreamCone(coneCenter, level, stock);
                Vector3 center = new Vector3(lane - 0.105f, 1.13f, z - 0.07f);
                // The bar colour moves from cocoa toward the tier's scoop colour by 0.21 per
                // level: 0.21, 0.42 and 0.63.
                Color scoop = Color.Lerp(Cocoa, Scoops[level - 1], 0.21f * level);
                Block("Flat glaze", center, new Vector3(0.148f, 0.084f, 0.193f), scoop, false, stock);
                RoundPack("Rounded ice cream end", center + Vector3.back * 0.085f, new Vector3(0.15f, 0.086f, 0.143f), scoop, true, stock);
                RoundPack("Glaze highlight", center + new Vector3(-0.037f, 0.046f, -0.038f), new Vector3(0.019f, 0.008f, 0.139f), Color.Lerp(scoop, Cream, 0.37f), true, stock);
                Block("Ice cream stick", center + new Vector3(0f, -0.02f, 0.177f), new Vector3(0.052f, 0.024f, 0.16f), Wafer, false, stock);
            }
        }

        /// <summary>
        /// Two bun halves at x ±0.053, a sausage, a sauce ribbon in a tier colour and level-1
        /// toppings along the top.
        /// </summary>
        private void HotDog(Vector3 offset, byte level, Transform parent = null)
        {
            Color crust = new Color(0.79f, 0.42f, 0.16f), bun = new Color(0.98f, 0.75f, 0.43f);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 half = offset + new Vector3(side * 0.053f, -0.012f, 0f);
                RoundPack("Toasted crust", half, new Vector3(0.111f, 0.147f, 0.388f), crust, true, parent);
                RoundPack("Soft bun", half + Vector3.up * 0.02f, new Vector3(0.094f, 0.123f, 0.372f), bun, true, parent);
            }
            RoundPack("Grilled sausage", offset + Vector3.up * 0.052f, new Vector3(0.084f, 0.089f, 0.42f), new Color(0.64f, 0.25f, 0.16f), true, parent);
            Color sauce = level == 1 ? new Color(0.97f, 0.74f, 0.19f) : level == 2 ? new Color(0.79f, 0.12f, 0.08f) : new Color(0.9f, 0.86f, 0.56f);
            // A true serpentine CPU strip instead of a row of ball primitives.
            Mesh stripe = ProductMesh("Sauce zigzag", delegate
            {
                // The ribbon runs 0.294 long on Z, swings ±0.028 on X through four full zigzags (t
                // * 8π over t from 0 to 1), and arches up to 0.017 in the middle. The mesh is
                // cached under one name, so every hot dog shares it and only its material colour
                // changes.
                return ProductGeometry.Ribbon("Sauce zigzag", 32, delegate(float t)
                {
                    return new Vector3(Mathf.Sin(t * 8f * Mathf.PI) * 0.028f,
                        Mathf.Sin(t * Mathf.PI) * 0.017f, (t - 0.5f) * 0.294f);
                }, new Vector3(0.006f, 0f, 0f));
            });
            Paint(MeshPart("Sauce stripe", stripe, offset + Vector3.up * 0.085f, Vector3.one,
                Quaternion.identity, parent), sauce);
            // Level 1 has no toppings, level 2 one pickle at z 0, and level 3 two onion rings at z
            // ±0.037.
            for (int item = 0; item < level - 1; item++)
            {
                RoundPack(level == 3 ? "Onion ring" : "Pickle slice", offset + new Vector3(-0.032f, 0.075f, (item - (level - 2) * 0.5f) * 0.074f),
                    new Vector3(0.047f, 0.017f, 0.052f), level == 3 ? Cream : Lime, true, parent);
            }
        }

        /// <summary>
        /// The cone mesh is shared through ProductMesh; the scoop colour comes from Scoops by tier,
        /// and crumbs number level + 1 (2 to 4), placed 2.38 radians apart around the scoop.
        /// </summary>
        private void IceCreamCone(Vector3 offset, byte level, Transform parent = null)
        {
            Mesh cone = ProductMesh("FrostBites cone", ProductGeometry.WaffleCone);
            PrintedPart("FrostBites waffle cone", cone, "wafel_zmarzlaki",
                offset - Vector3.up * 0.12f, new Vector3(0.176f, 0.218f, 0.176f),
                parent, 0.15f, Quaternion.identity);
            Color scoop = Scoops[level - 1];
            // Broad rounded scoop silhouette, read against the waffle mesh's
            // own textured walls and rim.
            RoundPack("Scoop edge", offset + Vector3.up * 0.107f, new Vector3(0.204f, 0.061f, 0.198f),
                Color.Lerp(scoop, Cream, 0.3f), true, parent);
            RoundPack("FrostBites scoop", offset + Vector3.up * 0.148f, new Vector3(0.198f, 0.145f, 0.188f), scoop, true, parent);
            for (int crumb = 0; crumb < level + 1; crumb++)
            {
                float angle = crumb * 2.38f;
                RoundPack("FrostBites crumbs", offset + new Vector3(Mathf.Cos(angle) * 0.061f, 0.198f + (crumb % 2) * 0.012f, Mathf.Sin(angle) * 0.061f),
                    new Vector3(0.024f, 0.015f, 0.018f), level == 3 ? Cream : Cocoa, true, parent);
            }
        }

        /// <summary>
        /// One front glazing bay: wall fill below and above the window band, 0.2-wide posts at the
        /// bay edges, and a window 0.4 narrower than the bay so it fits exactly between the posts'
        /// inner faces.
        /// </summary>
        private void BuildFacadeWindow(float front, float center, float width)
        {
            float glass = width - 0.4f;
            float mid = (WindowBottom + WindowTop) * 0.5f;
            Wall("Storefront sill", front, center, 0.18f, width, FloorTop, WindowBottom);
            Wall("Storefront header", front, center, 0.18f, width, WindowTop, RoofBottom);
            foreach (int jamb in new[] { -1, 1 })
            {
                Block("Storefront post", new Vector3(front, mid, center + jamb * (width - 0.2f) * 0.5f),
                    new Vector3(0.18f, WindowTop - WindowBottom, 0.2f), Green);
            }
            BuildWindow("Witryna", new Vector3(front, mid, center), glass, true);
        }

        /// <summary>
        /// The -Z side wall is one solid piece; the +Z side is built around a window from x 1.08 to
        /// 3.78, 2.7 wide and centred at 2.43. The piece behind spans -6.82 to 1.08 and the piece
        /// in front 3.78 to 6.82, so all four pieces meet at the window edges.
        /// </summary>
        private void BuildSideWall(int side)
        {
            float wall = side * 4.41f;
            if (side < 0)
            {
                Wall("Side wall", 0f, wall, 13.64f, 0.18f, FloorTop, RoofBottom);
                return;
            }

            float window = SideWindowEnd - SideWindowStart;
            float center = SideWindowEnd - window * 0.5f;
            float mid = (WindowBottom + WindowTop) * 0.5f;
            Wall("Wall behind side window", SideWindowStart - 3.95f, wall, 7.9f, 0.18f, FloorTop, RoofBottom);
            Wall("Wall forward of side window", 5.3f, wall, 3.04f, 0.18f, FloorTop, RoofBottom);
            Wall("Wall below side window", center, wall, window, 0.18f, FloorTop, WindowBottom);
            Wall("Wall above side window", center, wall, window, 0.18f, WindowTop, RoofBottom);
            BuildWindow("Side window", new Vector3(center, mid, wall), window, false);
        }

        /// <summary>
        /// Draws a frame and a centre post and adds an invisible pane: a thin box collider on the
        /// Room layer, with no renderer, that blocks movement through the opening. Facade windows
        /// are turned 90 degrees so their width runs along Z.
        /// </summary>
        private void BuildWindow(string name, Vector3 position, float width, bool facade)
        {
            Transform window = new GameObject(name).transform;
            window.SetParent(root.transform, false);
            window.SetLocalPositionAndRotation(position, Quaternion.Euler(0f, facade ? 90f : 0f, 0f));
            float height = WindowTop - WindowBottom;
            foreach (int side in new[] { -1, 1 })
            {
                Block("Window frame", Vector3.right * (side * width * 0.5f), new Vector3(0.11f, height + 0.12f, 0.25f), Dark, false, window);
                Block("Window frame", Vector3.up * (side * height * 0.5f), new Vector3(width, 0.11f, 0.26f), Dark, false, window);
            }
            Block("Window post", Vector3.zero, new Vector3(0.073f, height, 0.15f), Steel, false, window);
            GameObject glass = new GameObject("Window pane") { layer = LayerMask.NameToLayer("Room") };
            glass.transform.SetParent(window, false);
            glass.AddComponent<BoxCollider>().size = new Vector3(width, height, 0.038f);
            // Opaque highlights give the pane its diagonal sheen without a transparent material.
            for (int side = -1; side <= 1; side += 2)
            {
                Transform line = new GameObject("Glass reflection").transform;
                line.SetParent(window, false);
                line.SetLocalPositionAndRotation(new Vector3(side * (width * 0.5f - 0.21f), 0.815f, 0f), Quaternion.Euler(0f, 0f, -32f));
                Color gloss = Color.Lerp(Steel, Chilled, 0.42f);
                Block("Glass highlight", Vector3.zero, new Vector3(0.013f, 0.23f, 0.026f), gloss, false, line);
                Block("Short glass highlight", new Vector3(0.046f, 0.008f, 0f), new Vector3(0.009f, 0.12f, 0.025f), gloss, false, line);
            }
        }

        /// <summary>
        /// Draws a 1.99-wide panel centred on x, or cuts it around the +Z side window. A panel at x
        /// 2 spans 1.005 to 2.995 and overlaps the window: a 0.075-wide sliver is kept before 1.08,
        /// and the lower tile band (y 0.09 to 2.13) keeps only its part under the window, 0.99 tall
        /// centred at 0.585. The upper panel band (2.165 to 4.195) keeps the part above 3.15.
        /// </summary>
        private void SidePanel(string title, string asset, float x, float y, float z, float height, Quaternion rotation, int side)
        {
            float panelStart = x - 1.99f * 0.5f;
            float panelEnd = x + 1.99f * 0.5f;
            // The -Z wall has no window, and panels wholly before or after the window range need
            // no cutting.
            if (side < 0 || panelEnd <= SideWindowStart || panelStart >= SideWindowEnd)
            {
                Surface(title, asset, new Vector3(x, y, z), new Vector2(1.99f, height), rotation, true);
                return;
            }

            if (panelStart < SideWindowStart) PanelSection(title, asset, panelStart, SideWindowStart, y, z, height, rotation);
            if (panelEnd > SideWindowEnd) PanelSection(title, asset, SideWindowEnd, panelEnd, y, z, height, rotation);
            float bottom = y - height * 0.5f, top = y + height * 0.5f;
            float start = Mathf.Max(panelStart, SideWindowStart), end = Mathf.Min(panelEnd, SideWindowEnd);
            if (bottom < WindowBottom) PanelSection(title, asset, start, end, (WindowBottom + bottom) * 0.5f, z, WindowBottom - bottom, rotation);
            if (top > WindowTop) PanelSection(title, asset, start, end, (WindowTop + top) * 0.5f, z, top - WindowTop, rotation);
        }

        private void PanelSection(string title, string asset, float start, float end, float y, float z, float height, Quaternion rotation)
        {
            Surface(title, asset, new Vector3((start + end) * 0.5f, y, z), new Vector2(end - start, height), rotation, true);
        }

        /// <summary>
        /// A horizontal strip at y 2.15 spanning start to end along X.
        /// </summary>
        private void SideBumper(float start, float end, float z)
        {
            Block("Interior bumper", new Vector3((start + end) * 0.5f, 2.15f, z), new Vector3(end - start, 0.115f, 0.075f), Aubergine, false);
        }

        /// <summary>
        /// Builds a ladder outside the +Z wall and configures an InteractTrigger as the game's
        /// ladder. Fourteen rungs 0.31 apart run from 0.43 to 4.46, and the dismount and axis nodes
        /// are made by LadderPoint from root-relative points.
        /// </summary>
        private void BuildRoofLadder()
        {
            foreach (int side in new[] { -1, 1 })
            {
                float x = 5.77f + side * 0.37f;
                Block("Ladder rail", new Vector3(x, 2.66f, 4.65f), new Vector3(0.079f, 4.89f, 0.079f), Aluminium, false);
                foreach (float bracket in new[] { 0.68f, 2.21f, 3.83f })
                {
                    Block("Ladder bracket", new Vector3(x, bracket, 4.558f), new Vector3(0.12f, 0.11f, 0.24f), Steel, false);
                }
            }
            for (int rung = 0; rung < 14; rung++)
            {
                Block("Ladder rung", new Vector3(5.77f, 0.43f + rung * 0.31f, 4.65f), new Vector3(0.661f, 0.048f, 0.079f), Steel, false);
            }
            Sign("Ladder sign", "drabina", new Vector3(5.77f, 3.41f, 4.51f), 0.91f, 0.22f, 180f);

            // The zone covers the full ladder height, centred 2.55 up and 5.04 tall.
            InteractTrigger ladder = Interaction("Roof ladder", new Vector3(5.77f, 2.55f, 4.78f),
                new Vector3(0.91f, 5.04f, 0.49f), ShopLanguage.T("Roof ladder : [E]"));
            ladder.isLadder = true;
            ladder.twoHandedItemAllowed = false;
            ladder.animationWaitTime = 0.53f;
            ladder.onInteractEarly = new InteractEvent();
            ladder.onCancelAnimation = new InteractEvent();
            // Puts the hover text back each time the ladder is used.
            ladder.onInteract.AddListener(delegate { ladder.hoverTip = ShopLanguage.T("Roof ladder : [E]"); });
            // The top dismount lands on the roof 0.28 above RoofBottom, 0.9 inward from the
            // ladder; the bottom one is on the ground on the outer side.
            ladder.topOfLadderPosition = LadderPoint(ladder.transform, "Roof dismount", new Vector3(5.77f, RoofBottom + 0.28f, 3.75f));
            ladder.bottomOfLadderPosition = LadderPoint(ladder.transform, "Ground dismount", new Vector3(5.77f, 0.16f, 5.2f));
            ladder.ladderHorizontalPosition = LadderPoint(ladder.transform, "Ladder axis", new Vector3(5.77f, 0f, 5.07f));
            ladder.ladderPlayerPositionNode = LadderPoint(ladder.transform, "Ladder player anchor", new Vector3(5.77f, 0f, 5.07f));
        }

        /// <summary>
        /// Converts a root-relative point to world space and parents the node to the ladder trigger
        /// while keeping that world position. The 180-degree yaw is a world rotation, not relative
        /// to root.
        /// </summary>
        private Transform LadderPoint(Transform ladder, string name, Vector3 point)
        {
            Transform node = new GameObject(name).transform;
            node.SetParent(ladder, false);
            node.SetPositionAndRotation(root.transform.TransformPoint(point), Quaternion.Euler(0f, 180f, 0f));
            return node;
        }

        /// <summary>
        /// A solid block spanning bottom to top vertically, centred at x and z.
        /// </summary>
        private void Wall(string name, float x, float z, float width, float depth, float bottom, float top)
        {
            Block(name, new Vector3(x, (bottom + top) * 0.5f, z), new Vector3(width, top - bottom, depth), Green);
        }

        /// <summary>
        /// Builds the whole shop in order: shell, walls, shelves, signs, counters, coolers,
        /// freezer, endcaps, regular shelves, bag stand, ladder, decorations, dumpster and lights.
        /// </summary>
        private void BuildLayout()
        {
            float front = 6.91f, frontGlaze = 2.32f;
            // Each front glazing bay is 2.32 wide and centred at 4.5 - 1.16 = 3.34 from the
            // middle, leaving room for the door between them.
            float glazeCenter = HalfWidth - frontGlaze * 0.5f;
            // The floor block spans local y 0 to FloorTop (0.09) and the roof block RoofBottom to
            // 4.35, both over the full 14 by 9 footprint.
            Block("Floor", new Vector3(0f, 0.045f, 0f), new Vector3(HalfDepth * 2f, FloorTop, HalfWidth * 2f), Dark, true);
            Block("Roof", new Vector3(0f, (RoofBottom + Height) * 0.5f, 0f), new Vector3(HalfDepth * 2f, Height - RoofBottom, HalfWidth * 2f), Cream, true);

            Wall("Back wall", -front, 0f, 0.18f, HalfWidth * 2f, FloorTop, RoofBottom);
            foreach (int side in new[] { -1, 1 })
            {
                BuildSideWall(side);
                BuildFacadeWindow(front, side * glazeCenter, frontGlaze);
                Block("Door frame", new Vector3(front, (FloorTop + DoorHeight) * 0.5f, side * 4.23f * 0.5f), new Vector3(0.2f, DoorHeight - FloorTop, 0.13f), Dark, true);
                Block("Facade trim", new Vector3(front + 0.09f, 0.53f, side * glazeCenter), new Vector3(0.02f, 0.16f, frontGlaze - 0.02f), Bright, false);
                Shelf(new Vector3(0.05f, 0f, side * 1.32f), 6.3f, 0.82f);
                Shelf(new Vector3(-0.55f, 0f, side * 3.96f), 4.9f, 0.68f);
            }
            Wall("Lintel", front, 0f, 0.18f, 4.36f, DoorHeight, RoofBottom);
            BuildWallDetails();

            Sign("BUMMER MART", "fasada", new Vector3(7.655f, 3.98f, 0f), 4.46f, 0.67f, -90f);
            Sign("Hot dog advert", "plakat_hotdog", new Vector3(-6.805f, 3.24f, 3.33f), 1.35f, 1.68f, -90f);
            Sign("Ice cream advert", "plakat_lody", new Vector3(4.65f, 2.91f, -4.252f), 1.35f, 1.7f, 180f);
            Sign("Energy drink advert", "plakat_energetyk", new Vector3(-6.805f, 3.22f, -2.65f), 1.56f, 1.25f, -90f);
            Sign("Slop-Cola advert", "plakat_srola", new Vector3(-6.805f, 3.33f, SodaCoolerZ), 1.44f, 1.12f, -90f);
            // BuildCheckout also creates the counter basket that the constructor's later
            // ShowBasket call fills.
            BuildCheckout();
            UprightCooler(EnergyCoolerZ, true);
            UprightCooler(SodaCoolerZ, false);
            ChestFreezer();
            StockedEndcap(1.32f, true);
            StockedEndcap(-1.32f, false);
            StockRegularShelves();
            BuildBagStand();
            BuildRoofLadder();
            BuildShopDecorations();
            // The dumpster comes after every wall and fixture, so its placement queries see the
            // finished shop.
            BuildDumpster();

            CeilingLight(-3.8f, -2.2f);
            CeilingLight(-3.8f, 2.2f, true);
            CeilingLight(2.9f, -2.2f);
            CeilingLight(2.9f, 2.2f);
        }

        /// <summary>
        /// Checkout counter with the till, counter basket and cashier, plus the snack counter whose
        /// warmer holds the three hot dog tiers.
        /// </summary>
        private void BuildCheckout()
        {
            Block("Checkout counter", new Vector3(-5.76f, 0.53f, 1.13f), new Vector3(0.86f, 0.88f, 2.22f), Green);
            Block("Checkout worktop", new Vector3(-5.76f, FloorTop + 0.91f, 1.13f), new Vector3(0.93f, 0.09f, 2.28f), Cream);
            Block("Terminal", new Vector3(-5.59f, 1.21f, 1.08f), new Vector3(0.24f, 0.32f, 0.53f), Dark);
            Block("Register screen", new Vector3(-5.455f, 1.25f, 1.08f), new Vector3(0.015f, 0.17f, 0.38f), Bright, false);
            Block("Checkout belt", new Vector3(-5.66f, FloorTop + 0.962f, 0.43f), new Vector3(0.58f, 0.019f, 0.49f), Dark, false);
            BuildCheckoutBasket();
            Sign("CHECKOUT", "kasa", new Vector3(-5.325f, 0.57f, 1.13f), 1.58f, 0.34f, -90f);
            Sign("Purchase limit poster", "plakat_kryzys", new Vector3(-6.797f, 3.24f, 1.39f), 2.55f, 1.64f, -90f);
            BuildCashier();

            Block("Snack counter", new Vector3(-5.78f, 0.53f, 3.26f), new Vector3(0.86f, 0.88f, 1.8f), Green);
            Block("Snack worktop", new Vector3(-5.78f, FloorTop + 0.91f, 3.26f), new Vector3(0.93f, 0.09f, 1.86f), Cream);
            Block("Hot dog warmer", new Vector3(-5.7f, 1.13f, HotDogCounterZ), new Vector3(0.55f, 0.18f, 1.22f), Steel, false);
            for (int roller = 0; roller < 5; roller++)
            {
                Block("Warmer roller", new Vector3(-5.9f + roller * 0.1f, 1.24f, HotDogCounterZ), new Vector3(0.055f, 0.045f, 1.16f), Dark, false);
            }
            Transform hotDogs = Stocked(ProductId.HotDog, new Vector3(-5.405f, 1.47f, HotDogCounterZ), 1.06f);
            for (byte level = 1; level <= Product.LevelCount; level++)
            {
                // HotDogZ spaces the tiers 0.37 apart around 3.15: 2.78, 3.15 and 3.52.
                float z = HotDogZ(level);
                Transform model = new GameObject("Hot dog model " + Product.LevelLabel(level)).transform;
                model.SetParent(hotDogs, false);
                model.SetLocalPositionAndRotation(new Vector3(-5.69f, 1.25f, z), Quaternion.Euler(0f, 90f, 0f));
                BuildProductModel(ProductId.HotDog, level, model);
                LevelSign(level, new Vector3(-5.414f, 1.145f, z), -90f, hotDogs);
            }
            Sign("Hot dogs", "polka_hotdog", new Vector3(-5.305f, 0.77f, HotDogCounterZ), 1.19f, 0.28f, -90f);
        }

        /// <summary>
        /// An upright drink cooler against the back wall. Collision comes from one invisible box on
        /// the casing object; every visible block here is non-solid.
        /// </summary>
        private void UprightCooler(float z, bool energy)
        {
            GameObject casing = new GameObject(energy ? "Energy drink cooler" : "Soda cooler") { layer = LayerMask.NameToLayer("Room") };
            casing.transform.SetParent(root.transform, false);
            casing.transform.localPosition = new Vector3(-6.47f, 1.43f, z);
            casing.AddComponent<BoxCollider>().size = new Vector3(0.92f, 2.66f, 1.6f);
            float height = 2.03f, centerY = 1.465f;
            Block("Cooler back", new Vector3(-6.85f, centerY, z), new Vector3(0.15f, height, 1.46f), Blue, false);
            foreach (int side in new[] { -1, 1 })
            {
                Block("Cooler side", new Vector3(-6.47f, centerY, z + side * 0.77f), new Vector3(0.92f, height, 0.08f), Steel, false);
                Block("Cooler trim", new Vector3(-6.04f, 1.49f, z + side * 0.7f), new Vector3(0.04f, 2.02f, 0.05f), Chilled, false);
            }
            Block("Cooler canopy", new Vector3(-6.47f, 2.62f, z), new Vector3(0.92f, 0.28f, 1.6f), Dark, false);
            Block("Cooler base", new Vector3(-6.47f, 0.27f, z), new Vector3(0.92f, 0.36f, 1.6f), Dark, false);
            Block("Cooler display shelf", new Vector3(-6.45f, 0.52f, z), new Vector3(0.76f, 0.06f, 1.42f), Cream, false);
            // Six dummy cartons 0.22 apart on the bottom shelf, their heights cycling through
            // three sizes.
            for (int slot = 0; slot < 6; slot++)
            {
                DisplayCarton(new Vector3(-6.27f, 0.55f, z - 0.55f + slot * 0.22f),
                    new Vector3(0.21f, 0.17f + 0.02f * (slot % 3), 0.18f), slot, true);
            }

            Transform stock = Stocked(energy ? ProductId.Energy : ProductId.Soda, new Vector3(-5.98f, 1.49f, z), 1.23f);
            // Row 0 is the lowest shelf (y 0.86) and holds tier 3; row 2 (y 1.94) holds tier 1.
            // Rails, tier signs and cans go into the stock group, so ShowStock hides them
            // together.
            for (int row = 0; row < 3; row++)
            {
                float y = CoolerRowY(row);
                byte level = LevelAtRow(row);
                Block("Cooler shelf", new Vector3(-6.45f, y, z), new Vector3(0.76f, 0.06f, 1.42f), Cream, false);
                Block("Cooler tier rail", new Vector3(-6.032f, y + 0.014f, z), new Vector3(0.022f, 0.035f, 1.38f), GradeColor(level), false, stock);
                LevelSign(level, new Vector3(-6.017f, y + 0.015f, z - 0.54f), -90f, stock);
                for (int can = 0; can < 8; can++)
                {
                    // Eight cans 0.174 apart, centred: offsets run from -0.609 to 0.609.
                    Vector3 tinCenter = new Vector3(-6.24f, y + 0.18f, z + (can - 3.5f) * 0.174f);
                    DrinkCan(tinCenter, energy, level, stock);
                }
            }
            Sign(energy ? "Energy drink sign" : "Soda sign", energy ? "polka_energetyk" : "napoje", new Vector3(-5.994f, 2.61f, z), 1.53f, 0.27f, -90f);
        }

        /// <summary>
        /// Chest freezer body and collar with the ice cream stock group and its sold-out sign
        /// facing 180 degrees.
        /// </summary>
        private void ChestFreezer()
        {
            float x = FreezerX, z = FreezerZ;
            Block("Chest freezer", new Vector3(x, 0.54f, z), new Vector3(2.45f, 0.89f, 1.05f), Chilled);
            Block("Freezer collar", new Vector3(x, FloorTop + 0.91f, z), new Vector3(2.55f, 0.09f, 1.12f), Cream, false);
            Block("Freezer recess", new Vector3(x, 1.052f, z), new Vector3(2.34f, 0.018f, 0.9f), Blue, false);
            Transform stock = Stocked(ProductId.IceCream, new Vector3(x, FloorTop + 1.17f, -3.17f), 1.3f, 180f);
            FillIceCreamFreezer(x, z, stock);
            Sign("Ice cream", "lody", new Vector3(x, FloorTop + 0.56f, -3.128f), 1.96f, 0.36f, 180f);
        }

        /// <summary>
        /// One endcap, either batteries or the water and sparkling bottle bays; both get three tier
        /// rows from EndcapRowY.
        /// </summary>
        private void StockedEndcap(float z, bool batteries)
        {
            Block("Endcap", new Vector3(3.47f, 0.86f, z), new Vector3(0.3f, 1.54f, 1.01f), Green);
            Block("Endcap display shelf", new Vector3(3.6f, DecorShelfY, z), new Vector3(0.19f, 0.048f, 1.04f), Cream, false);
            for (int slot = 0; slot < 4; slot++)
            {
                DisplayCarton(new Vector3(3.62f, 0.169f, z + (slot - 1.5f) * 0.245f), new Vector3(0.15f, 0.14f + 0.02f * (slot % 3), 0.204f), slot, true);
            }

            // Only the battery endcap gets a Stocked group; on the bottle endcap rails, signs and
            // bottles go straight under root, so ShowStock shows no sign there and water and
            // sparkling sold-out state shows only through their disabled triggers.
            Transform stock = batteries ? Stocked(ProductId.Batteries, new Vector3(3.755f, 1.08f, z), 0.94f, -90f) : null;
            for (int row = 0; row < 3; row++)
            {
                float y = EndcapRowY(row);
                Block("Endcap shelf", new Vector3(3.6f, y, z), new Vector3(0.19f, 0.048f, 1.04f), Cream, false);
                byte level = LevelAtRow(row);
                Block("Endcap tier rail", new Vector3(3.701f, y + 0.006f, z), new Vector3(0.013f, 0.031f, 1.04f), GradeColor(level), false, stock);
                if (batteries)
                {
                    LevelSign(level, new Vector3(3.712f, y + 0.006f, z - 0.36f), -90f, stock);
                    for (int pack = 0; pack < 4; pack++)
                    {
                        BatteryPack(new Vector3(3.65f, y + 0.18f, z + (pack - 1.5f) * 0.25f), level, stock);
                    }
                }
                else
                {
                    LevelSign(level, new Vector3(3.712f, y + 0.006f, z), -90f);
                    foreach (bool sparkling in new[] { false, true })
                    {
                        // Water bays sit 0.25 toward -Z and sparkling 0.25 toward +Z, each with
                        // three lanes 0.165 apart.
                        float bayZ = BottleBayZ(z, sparkling);
                        for (int lane = -1; lane <= 1; lane++)
                        {
                            DrinkBottle(new Vector3(3.65f, y + 0.026f, bayZ + 0.165f * lane), sparkling, level);
                        }
                    }
                }
            }

            if (!batteries)
            {
                Sign("Water bay", "polka_woda", new Vector3(3.632f, 1.64f,
                    BottleBayZ(z, false)), 0.49f, 0.13f, -90f);
                Sign("Fizz bay", "polka_mocnygaz", new Vector3(3.632f, 1.64f,
                    BottleBayZ(z, true)), 0.49f, 0.13f, -90f);
            }
            Sign("Endcap sign", batteries ? "polka_baterie" : "polka_butelki", new Vector3(3.632f, 1.82f, z), 1.04f, 0.19f, -90f);
        }

        /// <summary>
        /// Collision is one box for the whole unit; the sides and planks are visual only. Row -1 is
        /// the low decor shelf at DecorShelfY, and rows 0 to 2 are the stocked rows.
        /// </summary>
        private void Shelf(Vector3 center, float length, float width)
        {
            float plankLength = length - 0.14f;
            GameObject fixture = new GameObject("Shelf unit") { layer = LayerMask.NameToLayer("Room") };
            fixture.transform.SetParent(root.transform, false);
            fixture.transform.localPosition = center + Vector3.up * 0.86f;
            fixture.AddComponent<BoxCollider>().size = new Vector3(length, 1.72f, width);
            foreach (int side in new[] { -1, 1 })
            {
                Block("Shelf side", center + new Vector3(side * (length - 0.07f) * 0.5f, 0.86f, 0f), new Vector3(0.07f, 1.72f, width), Dark, false);
            }
            for (int row = -1; row < 3; row++)
            {
                float y = row == -1 ? DecorShelfY : RegularRowY(row);
                Block("Shelf", center + new Vector3(0f, y, 0f), new Vector3(plankLength, 0.06f, width), Cream, false);
                Block("Shelf edge", center + new Vector3(0f, y + 0.024f, 0f), new Vector3(plankLength, 0.028f, width + 0.014f), Steel, false);
            }
        }

        /// <summary>
        /// Adds a tube fixture and an HDRP spot light under the roof. Every tube shares one unlit
        /// material created on first use. The light over the register is aimed down and toward the
        /// counter side and is brighter, 2050 instead of 1600 lumen.
        /// </summary>
        private void CeilingLight(float x, float z, bool lightRegister = false)
        {
            Vector3 lampCenter = new Vector3(x, RoofBottom - 0.22f, z);
            Block("Light fixture", lampCenter + Vector3.up * 0.1f, new Vector3(2.3f, 0.12f, 0.32f), Steel, false);
            MeshRenderer tube = Block("Fluorescent tube", lampCenter + Vector3.up * 0.036f,
                new Vector3(2.08f, 0.025f, 0.21f), Cream, false);
            if (!fluorescentTube)
            {
                Shader shader = Shader.Find("HDRP/Unlit");
                // The unlit shader keeps the tube looking lit whatever the lights around it;
                // without HDRP/Unlit a built-in unlit shader is used.
                fluorescentTube = new Material(shader ? shader : Shader.Find("Unlit/Color"))
                {
                    name = "Shop lamp diffuser"
                };
                fluorescentTube.SetColor(fluorescentTube.HasProperty("_UnlitColor") ? "_UnlitColor" : "_Color",
                    new Color(0.91f, 0.96f, 1f));
                signAssets.Add(fluorescentTube);
            }
            tube.sharedMaterial = fluorescentTube;
            tube.shadowCastingMode = ShadowCastingMode.Off;
            GameObject lighting = new GameObject("Shop lighting");
            lighting.transform.SetParent(root.transform, false);
            lighting.transform.localPosition = lampCenter;
            lighting.transform.localRotation = lightRegister
                ? Quaternion.LookRotation(new Vector3(-1.1f, -2.45f, -0.55f))
                : Quaternion.Euler(90f, 0f, 0f);
            Light source = lighting.AddComponent<Light>();
            source.type = LightType.Spot;
            source.spotAngle = 108f;
            source.color = new Color(0.96f, 0.99f, 1f);
            source.shadows = LightShadows.None;
            HDAdditionalLightData hdrpLight = lighting.GetComponent<HDAdditionalLightData>();
            if (!hdrpLight) hdrpLight = lighting.AddComponent<HDAdditionalLightData>();
            hdrpLight.innerSpotPercent = 48f;
            hdrpLight.SetRange(6f);
            hdrpLight.SetIntensity(lightRegister ? 2050f : 1600f, LightUnit.Lumen);
            hdrpLight.volumetricDimmer = 0f;
        }

        /// <summary>
        /// Places a scaled cube with a colour material on the Room layer. The first call creates a
        /// cube primitive to capture its mesh; later calls reuse that mesh on plain objects. Solid
        /// blocks get a BoxCollider, which at its default size matches the scaled cube.
        /// </summary>
        private MeshRenderer Block(string name, Vector3 offset, Vector3 size, Color color, bool solid = true, Transform parent = null)
        {
            GameObject block;
            if (cubeMesh == null)
            {
                block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cubeMesh = block.GetComponent<MeshFilter>().sharedMesh;
                // The primitive comes with a collider; a non-solid first block drops it, a solid
                // one keeps it.
                if (!solid)
                {
                    Collider collider = block.GetComponent<Collider>();
                    collider.enabled = false;
                    UnityEngine.Object.Destroy(collider);
                }
            }
            else
            {
                block = new GameObject();
                block.AddComponent<MeshFilter>().sharedMesh = cubeMesh;
                block.AddComponent<MeshRenderer>();
                if (solid) block.AddComponent<BoxCollider>();
            }
            block.name = name;
            block.layer = LayerMask.NameToLayer("Room");
            block.transform.SetParent(parent ? parent : root.transform, false);
            block.transform.localPosition = offset;
            block.transform.localScale = size;
            return Paint(block, color);
        }

        /// <summary>
        /// Places a sphere (elliptical) or cylinder scaled to the given size, never with a collider
        /// and left on its object's default layer. The first request of each shape creates a
        /// primitive to capture its mesh, and later ones reuse it.
        /// </summary>
        private void RoundPack(string name, Vector3 position, Vector3 size, Color color, bool elliptical, Transform parent = null)
        {
            Mesh shared = elliptical ? sphereMesh : cylinderMesh;
            GameObject piece;
            if (shared == null)
            {
                piece = GameObject.CreatePrimitive(elliptical ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
                shared = piece.GetComponent<MeshFilter>().sharedMesh;
                if (elliptical) sphereMesh = shared; else cylinderMesh = shared;
                Collider collider = piece.GetComponent<Collider>();
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            else
            {
                piece = new GameObject();
                piece.AddComponent<MeshFilter>().sharedMesh = shared;
                piece.AddComponent<MeshRenderer>();
            }
            piece.name = name;
            piece.transform.SetParent(parent ? parent : root.transform, false);
            piece.transform.localPosition = position;
            // Unity's cylinder primitive is two units tall; halve its Y scale.
            piece.transform.localScale = elliptical ? size : new Vector3(size.x, size.y * 0.5f, size.z);
            Paint(piece, color);
        }

        /// <summary>
        /// Materials are cached per exact colour value with instancing on, so every piece of one
        /// colour shares a material. HDRP/Lit is tried first and Standard is the fallback.
        /// </summary>
        private MeshRenderer Paint(GameObject piece, Color color)
        {
            Material material;
            if (!materials.TryGetValue(color, out material))
            {
                Shader shader = Shader.Find("HDRP/Lit");
                if (!shader) shader = Shader.Find("Standard");
                material = new Material(shader) { color = color, enableInstancing = true };
                materials.Add(color, material);
            }
            MeshRenderer renderer = piece.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// A free-standing graphic turned by yaw about Y, unlit and under root.
        /// </summary>
        private void Sign(string title, string asset, Vector3 position, float width, float height, float yaw = -90f)
        {
            Surface(title, asset, position, new Vector2(width, height), Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>
        /// Places a textured quad without a collider and without shadows. Materials come from the
        /// graphics cache by asset name, so lit only matters for the first surface or printed part
        /// that loads a given asset.
        /// </summary>
        private void Surface(string title, string asset, Vector3 position, Vector2 size, Quaternion rotation,
            bool lit = false, Transform parent = null)
        {
            GameObject surface;
            if (quadMesh == null)
            {
                surface = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quadMesh = surface.GetComponent<MeshFilter>().sharedMesh;
                Collider collider = surface.GetComponent<Collider>();
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            else
            {
                surface = new GameObject();
                surface.AddComponent<MeshFilter>().sharedMesh = quadMesh;
                surface.AddComponent<MeshRenderer>();
            }
            surface.name = title;
            surface.transform.SetParent(parent ? parent : root.transform, false);
            surface.transform.localPosition = position;
            surface.transform.localRotation = rotation;
            surface.transform.localScale = new Vector3(size.x, size.y, 1f);
            Material material;
            if (!graphics.TryGetValue(asset, out material)) graphics.Add(asset, material = ReadGraphic(asset, lit));
            MeshRenderer renderer = surface.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// Builds a material for a texture asset, choosing the colour map property the shader
        /// exposes. Packaging assets with the listed prefixes also get a white emissive term at
        /// 0.28 scaled by the texture, which brightens printed labels in lit scenes. Material and
        /// texture both go to signAssets for Dispose.
        /// </summary>
        private Material ReadGraphic(string asset, bool lit)
        {
            Shader shader = Shader.Find(lit ? "HDRP/Lit" : "HDRP/Unlit");
            if (!shader) shader = Shader.Find(lit ? "Standard" : "Unlit/Texture");
            Material material = new Material(shader) { name = asset };
            Texture2D texture = LoadGraphicTexture(asset);
            if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", texture);
            else if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
            else material.mainTexture = texture;
            if (lit && material.HasProperty("_AlbedoAffectEmissive")
                && (asset.StartsWith("folia_") || asset.StartsWith("etykieta_")
                    || asset.StartsWith("puszka_") || asset.StartsWith("butelka_")
                    || asset.StartsWith("rolka_")))
            {
                material.SetFloat("_AlbedoAffectEmissive", 1f);
                material.SetColor("_EmissiveColor", Color.white * 0.28f);
            }
            signAssets.Add(material);
            signAssets.Add(texture);
            return material;
        }

        /// <summary>
        /// Starts with a 2 by 2 placeholder that LoadImage replaces with the decoded image at its
        /// real size. Passing true marks the texture non-readable, which frees its CPU copy after
        /// upload. Both streams are disposed on any exit.
        /// </summary>
        internal static Texture2D LoadGraphicTexture(string asset)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = asset,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            using (Stream stream = ShopLanguage.OpenGraphic(asset))
            using (MemoryStream bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                texture.LoadImage(bytes.ToArray(), true);
            }
            return texture;
        }
        /// <summary>
        /// Bag models sit 0.42 apart around the stand centre: 4.62, 5.04 and 5.46 for tiers 1 to 3.
        /// </summary>
        private static float BagX(byte level) { return 5.04f + (level - 2) * 0.42f; }
        /// <summary>
        /// Row 0, the lowest, holds tier 3, row 1 tier 2 and row 2 tier 1.
        /// </summary>
        private static byte LevelAtRow(int row) { return (byte)(3 - row); }
        /// <summary>
        /// Cooler shelves at 0.86, 1.40 and 1.94; endcap shelves at 0.40, 0.81 and 1.22; regular
        /// shelves at 0.46, 0.89 and 1.32.
        /// </summary>
        private static float CoolerRowY(int row) { return 0.86f + row * 0.54f; }
        private static float EndcapRowY(int row) { return 0.4f + row * 0.41f; }
        private static float RegularRowY(int row) { return 0.46f + row * 0.43f; }
        private static float HotDogZ(byte level) { return HotDogCounterZ + (level - 2) * 0.37f; }
        /// <summary>
        /// Tier 1 lane at FreezerX + 0.74 = 5.22, tier 2 at 4.48 and tier 3 at 3.74, so the lane
        /// order mirrors HotDogZ and BagX along X.
        /// </summary>
        private static float FreezerLaneX(byte level) { return FreezerX - (level - 2) * 0.74f; }
        private static float BottleBayZ(float z, bool sparkling) { return z + (sparkling ? 0.25f : -0.25f); }

        /// <summary>
        /// Builds the root-relative hit boxes for every product tier: fixed displays for the
        /// cooler, endcap, bag, hot dog and freezer products, plus one per facing side for each
        /// ShelfOffer. The constructor turns each entry into a trigger.
        /// </summary>
        private static ProductDisplay[] BuildDisplays()
        {
            List<ProductDisplay> displays = new List<ProductDisplay>();
            // The loop variable is a row index; its tier comes from LevelAtRow, and the height
            // helpers take the row.
            for (int level = 0; level < 3; level++)
            {
                byte tier = LevelAtRow(level);
                Vector3 canSize = new Vector3(0.30f, 0.53f, 1.51f);
                Vector3 bottleSize = new Vector3(0.32f, 0.40f, 1.03f);
                float coolerY = CoolerRowY(level) + 0.255f;
                float endcapY = EndcapRowY(level) + 0.19f;
                displays.Add(new ProductDisplay(ProductId.Energy, tier, new Vector3(-5.84f, coolerY, EnergyCoolerZ), canSize));
                displays.Add(new ProductDisplay(ProductId.Soda, tier, new Vector3(-5.84f, coolerY, SodaCoolerZ), canSize));
                displays.Add(new ProductDisplay(ProductId.Water, tier, new Vector3(3.79f, endcapY, BottleBayZ(-1.32f, false)),
                    new Vector3(bottleSize.x, bottleSize.y, 0.49f)));
                displays.Add(new ProductDisplay(ProductId.Sparkling, tier, new Vector3(3.79f, endcapY, BottleBayZ(-1.32f, true)),
                    new Vector3(bottleSize.x, bottleSize.y, 0.49f)));
                displays.Add(new ProductDisplay(ProductId.Batteries, tier, new Vector3(3.79f, endcapY, 1.32f), bottleSize));
                displays.Add(new ProductDisplay(ProductId.Bag, tier, new Vector3(BagX(tier), 1.22f, 3.48f),
                    new Vector3(0.4f, 0.48f, 0.49f)));

                displays.Add(new ProductDisplay(ProductId.HotDog, tier, new Vector3(-5.31f, 1.34f, HotDogZ(tier)), new Vector3(0.94f, 0.43f, 0.36f)));
                displays.Add(new ProductDisplay(ProductId.IceCream, tier, new Vector3(FreezerLaneX(tier), 1.22f, FreezerZ),
                    new Vector3(0.73f, 0.42f, 1.1f)));
                // Centre shelves facing both ways add two displays per row, and wall shelves one.
                foreach (ShelfOffer offer in ShelfOffers)
                {
                    foreach (int side in new[] { -1, 1 })
                    {
                        if (!offer.Faces(side)) continue;
                        displays.Add(offer.Display(side, level));
                    }
                }
            }
            return displays.ToArray();
        }

        /// <summary>
        /// Stocks each regular shelf offer on each side it faces: a label on top, cartons on the
        /// decor shelf and one model per column on each tier row, all in a stock group ShowStock
        /// can hide.
        /// </summary>
        private void StockRegularShelves()
        {
            foreach (ShelfOffer offer in ShelfOffers)
            {
                Product product = Product.Find(offer.Product);
                foreach (int side in new[] { -1, 1 })
                {
                    if (!offer.Faces(side)) continue;
                    // Edge is half the shelf depth, 0.41 for the 0.82-deep centre shelves and 0.34
                    // for the 0.68-deep wall shelves, so z is the front face on this side.
                    float z = offer.Z + side * offer.Edge;
                    float yaw = side > 0 ? 180f : 0f;
                    string label = ShelfLabel(offer.Product);
                    Sign("Shelf label " + product.Id, label, new Vector3(offer.X, 1.91f, z + side * 0.027f),
                        offer.Width - 0.18f, 0.19f, yaw);
                    Transform stock = Stocked(offer.Product, new Vector3(offer.X, 1.08f, z + side * 0.064f), 1.3f, yaw);
                    // Columns are at least 0.34 wide: 2.86-wide offers get 8 columns and 2.15-wide
                    // ones 6.
                    int columns = Mathf.FloorToInt(offer.Width / 0.34f);
                    for (int column = 0; column < columns; column++)
                    {
                        DisplayCarton(new Vector3(ShelfColumn(offer, columns, column), 0.175f, z - side * 0.14f),
                            new Vector3(0.25f, 0.13f + 0.022f * (column % 3), 0.19f), column, false);
                    }
                    for (int row = 0; row < 3; row++)
                    {
                        float height = RegularRowY(row);
                        byte level = LevelAtRow(row);
                        Block("Tier rail", new Vector3(offer.X, height + 0.024f, z + side * 0.012f),
                            new Vector3(offer.Width - 0.08f, 0.029f, 0.014f), GradeColor(level), false, stock);
                        LevelSign(level, new Vector3(offer.X, height + 0.024f, z + side * 0.023f), yaw, stock);
                        for (int column = 0; column < columns; column++)
                        {
                            Vector3 foot = new Vector3(ShelfColumn(offer, columns, column),
                                height + 0.034f, z - side * 0.13f);
                            Transform model = new GameObject(product.ModelName(level) + " package").transform;
                            model.SetParent(stock, false);
                            // -90 * side turns each model so its front faces the aisle on that
                            // side.
                            model.SetLocalPositionAndRotation(foot, Quaternion.Euler(0f, -90f * side, 0f));
                            BuildProductModel(product.Id, level, model);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Centres count equal columns across the offer width: for 8 columns over 2.86, column 0
        /// sits at X - 1.25 and column 7 at X + 1.25.
        /// </summary>
        private static float ShelfColumn(ShelfOffer offer, int count, int column)
        {
            return offer.X + ((column + 0.5f) / count - 0.5f) * offer.Width;
        }

        /// <summary>
        /// Colour cycles by variant modulo 3. A carton facing the entrance gets its paper band only
        /// on its +X face; other cartons get a band wrapped all round.
        /// </summary>
        private void DisplayCarton(Vector3 foot, Vector3 size, int variant, bool facesEntrance)
        {
            Color carton = variant % 3 == 0 ? new Color(0.36f, 0.34f, 0.25f)
                : variant % 3 == 1 ? new Color(0.29f, 0.35f, 0.31f) : new Color(0.32f, 0.3f, 0.37f);
            Block("Display carton", foot + Vector3.up * (size.y * 0.5f), size, carton, false);
            Vector3 band = facesEntrance ? new Vector3(0.007f, 0.032f, size.z + 0.002f)
                : new Vector3(size.x + 0.002f, 0.032f, size.z + 0.002f);
            Vector3 offset = facesEntrance ? Vector3.right * (size.x * 0.5f) : Vector3.zero;
            Block("Carton paper band", foot + offset + Vector3.up * (size.y * 0.64f), band,
                Color.Lerp(carton, Cream, 0.54f), false);
        }

        /// <summary>
        /// A small tier plate using the level's own graphic.
        /// </summary>
        private void LevelSign(byte level, Vector3 position, float yaw = -90f, Transform parent = null)
        {
            Surface("Tier " + Product.LevelLabel(level), "poziom_" + level, position,
                new Vector2(0.23f, 0.084f), Quaternion.Euler(0f, yaw, 0f), false, parent);
        }

        /// <summary>
        /// Shelf label asset for each product; each product in ShelfOffers has a case, and any
        /// other id throws.
        /// </summary>
        private static string ShelfLabel(ProductId item)
        {
            switch (item)
            {
                case ProductId.Gum: return "polka_guma";
                case ProductId.Bandages: return "polka_plastry";
                case ProductId.Gloves: return "polka_rekawice";
                case ProductId.Insoles: return "polka_wkladki";
                case ProductId.Chips: return "polka_chipsy";
                case ProductId.Candy: return "polka_cukierki";
                case ProductId.Chalk: return "polka_kredki";
                default: throw new ArgumentOutOfRangeException("item");
            }
        }

        /// <summary>
        /// Builds one product and tier model under parent, with its base at the parent's origin;
        /// ids without a case build nothing.
        /// </summary>
        private void BuildProductModel(ProductId item, byte level, Transform parent)
        {
            switch (item)
            {
                case ProductId.Batteries: BatteryPack(Vector3.up * 0.168f, level, parent); break;
                case ProductId.Energy: DrinkCan(Vector3.up * 0.16f, true, level, parent); break;
                case ProductId.HotDog: HotDog(Vector3.up * 0.092f, level, parent); break;
                case ProductId.Soda: DrinkCan(Vector3.up * 0.16f, false, level, parent); break;
                case ProductId.IceCream: IceCreamCone(Vector3.up * 0.121f, level, parent); break;
                case ProductId.Gum: ScanadolCarton(level, parent); break;
                case ProductId.Bandages: LiftagraCarton(level, parent); break;
                case ProductId.Gloves: Slippers(level, parent); break;
                case ProductId.Insoles: Cookies(level, parent); break;
                case ProductId.Bag: ToteBag(level, parent); break;
                case ProductId.Water: DrinkBottle(Vector3.zero, false, level, parent); break;
                case ProductId.Sparkling: DrinkBottle(Vector3.zero, true, level, parent); break;
                case ProductId.Chips: SnackPack(level, false, parent); break;
                case ProductId.Candy: SnackPack(level, true, parent); break;
                case ProductId.Chalk: ChalkPack(level, parent); break;
            }
        }

        /// <summary>
        /// Gum is drawn as a medicine carton with its own print.
        /// </summary>
        private void ScanadolCarton(byte level, Transform parent)
        {
            MedicineCarton("Scanadol", "etykieta_guma", new Vector3(0.082f, 0.137f, 0.249f),
                new Color(0.87f, 0.92f, 0.81f), level, parent);
        }

        /// <summary>
        /// Bandages are drawn as a medicine carton with its own print.
        /// </summary>
        private void LiftagraCarton(byte level, Transform parent)
        {
            MedicineCarton("Liftagra", "etykieta_plastry", new Vector3(0.066f, 0.179f, 0.218f),
                new Color(0.15f, 0.31f, 0.57f), level, parent);
        }

        /// <summary>
        /// A carton standing on the parent's origin with its print on the +X face. The tier shows
        /// three ways: a darker back flap, a +X band that thickens by 0.004 per tier (0.018, 0.022,
        /// 0.026), and a tier plate on top.
        /// </summary>
        private void MedicineCarton(string name, string asset, Vector3 size, Color paper, byte level, Transform parent)
        {
            Block("Carton " + name, Vector3.up * (size.y / 2f), size, paper, false, parent);
            PackLabel("Pill carton print " + name, asset, size.x * 0.5f + 0.001f, size.y * 0.53f,
                size.z * 0.98f, size.y * 0.81f, parent);
            Color tier = GradeColor(level);
            Block("Carton flap", new Vector3(0f, size.y * 0.5f, size.z * 0.5f), new Vector3(size.x + 0.006f, size.y - 0.004f, 0.012f), tier * 0.8f, false, parent);
            Block("Carton edition band", new Vector3(size.x * 0.5f, 0.012f, 0f),
                new Vector3(0.004f, 0.014f + level * 0.004f, size.z - 0.013f), tier, false, parent);
            Surface("Carton top edition", "poziom_" + level, new Vector3(0f, size.y + 0.001f, 0.052f),
                new Vector2(0.068f, 0.040f), Quaternion.Euler(90f, -90f, 0f), false, parent);
        }

        /// <summary>
        /// Model used for Gloves: a swing tag with print and two slippers at z ±0.067; the toe
        /// grows 0.004 taller and the tag sits 0.002 higher per tier.
        /// </summary>
        private void Slippers(byte level, Transform parent)
        {
            Color tier = GradeColor(level);
            // Hanging strip and transparent protected things directly on the peg hooks.
            Block("Skedaddles swing tag", new Vector3(-0.096f, 0.092f, 0f), new Vector3(0.017f, 0.184f, 0.251f), Aubergine, false, parent);
            PackLabel("Skedaddles print", "etykieta_rekawice", -0.086f, 0.146f, 0.24f, 0.048f, parent);
            foreach (int row in new[] { -1, 1 })
            {
                float z = row * 0.067f;
                RoundPack("Slipper rubber sole", new Vector3(0.025f, 0.017f, z), new Vector3(0.237f, 0.033f, 0.117f), Dark, true, parent);
                RoundPack("Sole rim", new Vector3(0.025f, 0.030f, z), new Vector3(0.230f, 0.023f, 0.112f), Wafer, true, parent);
                RoundPack("Open heel and felt insole", new Vector3(0.079f, 0.042f, z),
                    new Vector3(0.133f, 0.017f, 0.088f), Color.Lerp(tier, Cream, 0.58f), true, parent);
                RoundPack("Fabric toe", new Vector3(-0.022f, 0.056f, z), new Vector3(0.158f, 0.074f + level * 0.004f, 0.112f), tier, true, parent);
                RoundPack("Slipper opening", new Vector3(0.052f, 0.062f, z), new Vector3(0.043f, 0.031f, 0.081f), Color.Lerp(tier, Dark, 0.78f), true, parent);
                RoundPack("Stitched slipper tag", new Vector3(-0.025f, 0.1f + level * 0.002f, z), new Vector3(0.034f, 0.008f, 0.03f), Cream, true, parent);
            }
        }

        /// <summary>
        /// A lathed wrapper turned 90 degrees about X so it lies along Z and offset by half its
        /// 0.247 length, with tier-coloured seams at both ends (z ±0.121) that widen by 0.005 per
        /// tier.
        /// </summary>
        private void Cookies(byte level, Transform parent)
        {
            Color tier = GradeColor(level);
            Mesh roll = ProductMesh("Cookie roll", delegate
            {
                return ProductGeometry.Lathe("Cookie wrapper mesh", new[]
                {
                    new Vector2(0f, 0.09f), new Vector2(0.05f, 0.20f), new Vector2(0.13f, 0.49f),
                    new Vector2(0.87f, 0.49f), new Vector2(0.95f, 0.20f), new Vector2(1f, 0.09f)
                }, 16);
            });
            PrintedPart("Hopscotch cookie wrapper", roll, "rolka_skoczusie", new Vector3(0f, 0.063f, -0.1235f),
                new Vector3(0.126f, 0.247f, 0.126f), parent, 0.4f, Quaternion.Euler(90f, 0f, 0f));
            foreach (int end in new[] { -1, 1 })
            {
                Block("Cookie roll seam", new Vector3(0f, 0.059f, end * 0.247f * 0.49f),
                    new Vector3(0.091f + level * 0.005f, 0.015f, 0.021f), tier, false, parent);
            }
        }

        /// <summary>
        /// A crayon box with a dark window and five crayons whose colours cycle through GradeColors
        /// starting at the tier's own colour: tier 2 gives colours 1, 2, 0, 1, 2.
        /// </summary>
        private void ChalkPack(byte level, Transform parent)
        {
            Color tier = GradeColor(level);
            Block("Crayon box", new Vector3(0f, 0.13f, 0f), new Vector3(0.068f, 0.26f, 0.185f), Color.Lerp(Blue, tier, 0.47f), false, parent);
            Block("Carton window", new Vector3(0.035f, 0.187f, 0f), new Vector3(0.005f, 0.082f, 0.136f), CanBlack, false, parent);
            for (int colour = 0; colour < 5; colour++)
            {
                float y = 0.211f + (colour % 3) * 0.005f, z = -0.054f + colour * 0.027f;
                Color crayon = GradeColors[(colour + level - 1) % GradeColors.Length];
                RoundPack("Crayon body", new Vector3(0.045f, y - 0.028f, z), new Vector3(0.024f, 0.065f, 0.024f), crayon, false, parent);
                RoundPack("Crayon tip", new Vector3(0.045f, y + 0.005f, z), new Vector3(0.018f, 0.013f, 0.018f), crayon, true, parent);
            }
            PackLabel("Trail Mix box print", "etykieta_kredki", 0.038f, 0.075f, 0.181f, 0.142f, parent);
            Surface("Crayon edition marker", "poziom_" + level, new Vector3(0.036f, 0.243f, 0f),
                new Vector2(0.067f, 0.025f), Quaternion.Euler(0f, -90f, 0f), false, parent);
        }

        /// <summary>
        /// A lit label facing +X (yaw -90), x being how far forward of the parent it sits.
        /// </summary>
        private void PackLabel(string title, string asset, float x, float y, float width, float height, Transform parent)
        {
            Surface(title, asset, new Vector3(x, y, 0f), new Vector2(width, height),
                Quaternion.Euler(0f, -90f, 0f), true, parent);
        }

        /// <summary>
        /// The stand is centred on the tier 2 bag position, and each bag model is scaled 1.45 on
        /// top of ToteBag's own sizes.
        /// </summary>
        private void BuildBagStand()
        {
            float stand = BagX(2);
            Block("Bagzilla stand", new Vector3(stand, 0.51f, 3.75f), new Vector3(1.34f, 0.84f, 0.65f), Green);
            Block("Bagzilla stand worktop", new Vector3(stand, FloorTop + 0.86f, 3.75f), new Vector3(1.4f, 0.05f, 0.69f), Cream, false);
            Sign("Bagzilla sign", "polka_torbex", new Vector3(stand, 0.72f, 3.419f), 1.14f, 0.23f, 0f);

            Transform stock = Stocked(ProductId.Bag, new Vector3(stand, 1.19f, 3.48f), 1.09f, 0f);
            for (byte level = 1; level <= Product.LevelCount; level++)
            {
                float x = BagX(level);
                LevelSign(level, new Vector3(x, FloorTop + 0.86f, 3.399f), 0f, stock);
                Transform model = new GameObject("Bagzilla model " + Product.LevelLabel(level)).transform;
                model.SetParent(stock, false);
                model.SetLocalPositionAndRotation(new Vector3(x, FloorTop + 0.89f, 3.59f), Quaternion.Euler(0f, 90f, 0f));
                model.localScale = Vector3.one * 1.45f;
                ToteBag(level, model);
            }
        }

        /// <summary>
        /// Canvas sides at x ±0.058 with a shared arched handle mesh over each side and stitched
        /// ends; fabric and fold colours lean toward the tier colour by 0.45 and 0.28.
        /// </summary>
        private void ToteBag(byte level, Transform parent)
        {
            Color tier = GradeColor(level);
            Color fabric = Color.Lerp(new Color(0.84f, 0.72f, 0.5f), tier, 0.45f), fold = Color.Lerp(new Color(0.54f, 0.43f, 0.28f), tier, 0.28f);
            Block("Tote base", new Vector3(0f, 0.012f, 0f), new Vector3(0.13f, 0.025f, 0.213f), fold, false, parent);
            PackLabel("Bagzilla print", "etykieta_torbex", 0.068f, 0.085f, 0.193f, 0.093f, parent);
            // The handle arches 0.104 high over a 0.13 span and is cached once, so every bag
            // shares it.
            Mesh handle = ProductMesh("Canvas handle", delegate
            {
                return ProductGeometry.Ribbon("Canvas handle", 16, delegate(float t)
                {
                    return new Vector3(0f, 0.104f * Mathf.Sin(t * Mathf.PI), (t - 0.5f) * 0.13f);
                }, new Vector3(0f, 0.009f, 0f));
            });
            foreach (int side in new[] { -1, 1 })
            {
                float x = side * 0.058f;
                Block("Canvas side", new Vector3(x, 0.095f, 0f), new Vector3(0.018f, 0.154f, 0.219f), fabric, false, parent);
                Block("Tote side seam", new Vector3(0f, 0.095f, side * 0.104f),
                    new Vector3(0.122f, 0.154f, 0.017f), Color.Lerp(fabric, fold, 0.35f), false, parent);
                Block("Tote folded rim", new Vector3(x, 0.173f, 0f), new Vector3(0.022f, 0.014f, 0.220f), fold, false, parent);
                Paint(MeshPart("Tote handle loop", handle,
                    new Vector3(x, 0.166f, 0f), Vector3.one, Quaternion.identity, parent), new Color(0.26f, 0.42f, 0.28f));
                foreach (int end in new[] { -1, 1 })
                {
                    Block("Stitched handle end", new Vector3(x + side * 0.011f, 0.151f, end * 0.065f),
                        new Vector3(0.007f, 0.039f, 0.023f), fold, false, parent);
                }
            }
        }

        /// <summary>
        /// Precomputed layout for one register row; Height adds 46 to the measured text, 17 above
        /// the description and 29 below it for the remove line.
        /// </summary>
        private readonly struct CheckoutRow
        {
            internal readonly Product Item; internal readonly byte Level;
            internal readonly GUIContent Description;
            internal readonly float NameHeight, DescriptionHeight;
            internal float Height { get { return NameHeight + DescriptionHeight + 46f; } }
            internal CheckoutRow(Product item, byte level, GUIContent description, float nameHeight, float descriptionHeight)
            {
                Item = item; Level = level; Description = description; NameHeight = nameHeight; DescriptionHeight = descriptionHeight;
            }
        }
        /// <summary>
        /// Root-relative centre and size of a product trigger's box, with the product and tier it
        /// adds to the basket.
        /// </summary>
        internal struct ProductDisplay
        {
            internal readonly ProductId Item;
            internal readonly byte Level;
            internal readonly Vector3 TouchPoint;
            internal readonly Vector3 HitSize;
            internal ProductDisplay(ProductId item, byte level, Vector3 point, Vector3 size)
            {
                Item = item; Level = level; TouchPoint = point; HitSize = size;
            }
        }
        /// <summary>
        /// A regular shelf position: facing 0 stocks both sides of a centre shelf, while 1 or -1
        /// stocks only that side of a wall shelf.
        /// </summary>
        private struct ShelfOffer
        {
            internal readonly ProductId Product;
            internal readonly float X, Z, Width;
            private readonly int facing;
            internal ShelfOffer(ProductId product, float x, float z, float width, int facing = 0)
            {
                Product = product; X = x; Z = z; Width = width; this.facing = facing;
            }
            internal bool Faces(int side) { return facing == 0 || facing == side; }
            internal float Edge { get { return facing != 0 ? 0.34f : 0.41f; } }
            /// <summary>
            /// The hit box sits 0.205 above the row and 0.085 beyond the shelf face on that side,
            /// spanning the full offer width.
            /// </summary>
            internal ProductDisplay Display(int side, int row)
            {
                return new ProductDisplay(Product, LevelAtRow(row),
                    new Vector3(X, RegularRowY(row) + 0.205f, Z + side * (Edge + 0.085f)),
                    new Vector3(Width, 0.43f, 0.15f));
            }
        }

        /// <summary>
        /// Caches keyed by source material, by basket model key and by mesh name; all three grow
        /// only while the shop is built or the basket changes.
        /// </summary>
        private readonly Dictionary<Material, Material> previewMaterials = new Dictionary<Material, Material>();
        private readonly Dictionary<ulong, Transform> basketModels = new Dictionary<ulong, Transform>();
        private readonly Dictionary<string, Mesh> productMeshes = new Dictionary<string, Mesh>();
        private static readonly Color Lime = new Color(0.62f, 0.80f, 0.38f), Aubergine = new Color(0.28f, 0.12f, 0.33f);
        private static readonly Color Copper = new Color(0.84f, 0.46f, 0.23f), Aluminium = new Color(0.73f, 0.78f, 0.75f);
        private static readonly Color CanBlack = new Color(0.09f, 0.14f, 0.12f), Wafer = new Color(0.8f, 0.53f, 0.30f);
        private static readonly Color Cocoa = new Color(0.37f, 0.18f, 0.14f);
        private static readonly Color[] Scoops = { new Color(0.94f, 0.81f, 0.54f), new Color(0.52f, 0.78f, 0.83f), new Color(0.64f, 0.44f, 0.84f) };
        /// <summary>
        /// Indexed by tier - 1 through GradeColor; ChalkPack also cycles through it by length.
        /// </summary>
        private static readonly Color[] GradeColors = { new Color(0.51f, 0.78f, 0.38f), new Color(0.37f, 0.67f, 0.96f), new Color(0.96f, 0.69f, 0.27f) };
        /// <summary>
        /// Root-relative centre of the register trigger; HandleInput also measures the player's
        /// distance from it.
        /// </summary>
        private static readonly Vector3 Till = new Vector3(-5.08f, 1.21f, 1.07f);
        private static readonly Vector3 BasketCenter = new Vector3(-5.62f, 1.071f, 0.43f);
        /// <summary>
        /// Outline points handed to ProductGeometry.Lathe; the body mesh is then scaled to each
        /// product's size.
        /// </summary>
        private static readonly Vector2[] CanProfile = { new Vector2(0, 0.421f), new Vector2(0.021f, 0.46f), new Vector2(0.066f, 0.50f), new Vector2(0.88f, 0.50f), new Vector2(0.94f, 0.482f), new Vector2(1f, 0.456f) };
        private static readonly Vector2[] WaterProfile = { new Vector2(0.006f, 0.36f), new Vector2(0.035f, 0.48f), new Vector2(0.075f, 0.50f), new Vector2(0.10f, 0.46f), new Vector2(0.13f, 0.50f), new Vector2(0.17f, 0.46f), new Vector2(0.20f, 0.50f), new Vector2(0.24f, 0.46f), new Vector2(0.27f, 0.50f), new Vector2(0.62f, .50f), new Vector2(0.70f, 0.48f), new Vector2(0.80f, 0.37f), new Vector2(0.87f, 0.21f), new Vector2(1.0f, 0.18f) };
        private static readonly Vector2[] SodaBottleProfile = { new Vector2(0, 0.40f), new Vector2(0.035f, 0.49f), new Vector2(0.11f, 0.50f), new Vector2(0.26f, 0.47f), new Vector2(0.31f, 0.45f), new Vector2(0.51f, 0.45f), new Vector2(0.62f, 0.50f), new Vector2(0.73f, 0.49f), new Vector2(0.82f, 0.36f), new Vector2(0.94f, 0.19f), new Vector2(1f, 0.18f) };
        private static readonly Color PanelTint = new Color(0.041f, 0.085f, 0.066f, 0.98f), RowTint = new Color(0.087f, 0.152f, 0.116f, 0.99f);
        private static readonly Color DividerTint = new Color(0.23f, 0.37f, 0.27f, 1f), QuietInk = new Color(0.73f, 0.82f, 0.75f);
        private static readonly Color MainInk = new Color(0.96f, 0.98f, 0.92f), AlertInk = new Color(1f, 0.72f, 0.43f);
        private GUIStyle moneyInk, smallInk, tagInk;

        private readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();
        private readonly Dictionary<string, Material> graphics = new Dictionary<string, Material>();
        /// <summary>
        /// Every generated material, texture and mesh that is not a scene object, destroyed in
        /// Dispose.
        /// </summary>
        private readonly List<UnityEngine.Object> signAssets = new List<UnityEngine.Object>();
        /// <summary>
        /// Product triggers mapped to their displays, used by ShowStock to disable sold-out ones
        /// and by TryGetFocusedOffer to find the hovered product.
        /// </summary>
        private readonly Dictionary<InteractTrigger, ProductDisplay> productsByTrigger = new Dictionary<InteractTrigger, ProductDisplay>();
        private readonly List<ShelfStock> stockedDisplays = new List<ShelfStock>();
        private static readonly Color Bright = new Color(0.62f, 0.91f, 0.6f), Steel = new Color(0.4f, 0.51f, 0.51f), Chilled = new Color(0.26f, 0.58f, 0.71f), Blue = new Color(0.14f, 0.33f, 0.54f), Green = new Color(0.16f, 0.52f, 0.29f), Cream = new Color(0.82f, 0.84f, 0.69f), Dark = new Color(0.1f, 0.16f, 0.15f);
        /// <summary>
        /// Insoles appears twice, once on a centre shelf and once on the +Z wall shelf.
        /// </summary>
        private static readonly ShelfOffer[] ShelfOffers =
        {
            new ShelfOffer(ProductId.Chips, 1.61f, -1.32f, 2.86f),
            new ShelfOffer(ProductId.Candy, -1.49f, -1.32f, 2.86f),
            new ShelfOffer(ProductId.Chalk, 1.61f, 1.32f, 2.86f),
            new ShelfOffer(ProductId.Insoles, -1.49f, 1.32f, 2.86f),
            new ShelfOffer(ProductId.Gum, 0.57f, -3.96f, 2.15f, 1),
            new ShelfOffer(ProductId.Bandages, -1.69f, -3.96f, 2.15f, 1),
            new ShelfOffer(ProductId.Gloves, 0.57f, 3.96f, 2.15f, -1),
            new ShelfOffer(ProductId.Insoles, -1.69f, 3.96f, 2.15f, -1)
        };
        internal static readonly ProductDisplay[] Displays = BuildDisplays();
        /// <summary>
        /// Heights of the window band; several layout helpers also reuse these values as X or Z
        /// coordinates.
        /// </summary>
        private const float WindowBottom = 1.08f, WindowTop = 3.15f;
        private const float SideWindowStart = 1.08f, SideWindowEnd = 3.78f;
        /// <summary>
        /// Root-relative extents of the shop; Inside uses values just short of them.
        /// </summary>
        internal const float HalfDepth = 7f, HalfWidth = 4.5f, Height = 4.35f, DoorHeight = 3.5f;
        private Mesh cubeMesh, sphereMesh, cylinderMesh, quadMesh;
        private Material fluorescentTube;
        private const float EnergyCoolerZ = -2.66f;
        private const float HotDogCounterZ = 3.15f;
        private const float SodaCoolerZ = -0.93f;
        private const float FreezerX = 4.48f, FreezerZ = -3.66f;
        private const float FloorTop = 0.09f, RoofBottom = 4.19f, DecorShelfY = 0.145f;
        private readonly ShopPlugin plugin;
        private readonly GameObject root;
        private GUIStyle title, copy, heading;
        private InteractTrigger register;
        private InteractTrigger basketTrigger;
        /// <summary>
        /// True while the register panel is open; Open, Close, HandleInput, Draw and
        /// TryGetFocusedOffer all read it.
        /// </summary>
        private bool opened;
        private readonly ShopMusic music;

        /// <summary>
        /// Builds the shop at a world position in the given scene, creates the register and basket
        /// triggers and one trigger per Displays entry, then applies the current basket and stock
        /// when the status already has a shop.
        /// </summary>
        internal ShopView(ShopPlugin plugin, Scene scene, Vector3 position)
        {
            this.plugin = plugin;
            root = new GameObject("ZabkowySklep");
            // The root is moved into the given scene, so it belongs to that scene rather than the
            // active one.
            SceneManager.MoveGameObjectToScene(root, scene);
            root.transform.position = position;
            music = new ShopMusic(root);
            BuildLayout();
            register = Interaction("Checkout", Till, new Vector3(0.42f, 0.68f, 0.86f),
                ShopLanguage.T("Check basket : [E]"), Open);
            basketTrigger = Interaction("Basket interaction", BasketCenter + new Vector3(0.1f, 0.185f, 0f), new Vector3(0.8f, 0.34f, 0.61f),
                ShopLanguage.T("Check basket : [E]"), Open);
            if (plugin.Status.HasShop) ShowBasket(plugin.Status);
            foreach (ProductDisplay display in Displays)
            {
                Product product = Product.Find(display.Item);
                InteractTrigger trigger = Interaction(product.ModelName(display.Level), display.TouchPoint,
                    display.HitSize, string.Empty,
                    delegate(PlayerControllerB player)
                    {
                        // Triggers fire for whoever uses them; only the living local player acts,
                        // and the register panel closes before the Add is sent.
                        if (player != ShopPlugin.LocalPlayer || player.isPlayerDead) return;
                        Close(); plugin.SendBasketAction(BasketAction.Add, product.Id, display.Level);
                    });
                productsByTrigger.Add(trigger, display);
            }
            if (plugin.Status.HasShop) ShowStock(plugin.Status.SoldOut);
        }

        internal Vector3 Position { get { return root.transform.position; } }
        /// <summary>
        /// World position of the till for a shop at the given world position.
        /// </summary>
        internal static Vector3 RegisterAt(Vector3 position) { return position + Till; }

        /// <summary>
        /// Creates a trigger box on the InteractableObject layer with the InteractTrigger tag. A
        /// null interact leaves a hover-only trigger; otherwise a listener forwards the interacting
        /// player to it.
        /// </summary>
        private InteractTrigger Interaction(string name, Vector3 point, Vector3 size, string hint, Action<PlayerControllerB> interact = null)
        {
            GameObject zone = new GameObject(name)
            {
                layer = LayerMask.NameToLayer("InteractableObject"), tag = "InteractTrigger"
            };
            zone.transform.SetParent(root.transform, false);
            zone.transform.localPosition = point;
            BoxCollider collider = zone.AddComponent<BoxCollider>();
            collider.size = size; collider.isTrigger = true;
            InteractTrigger trigger = zone.AddComponent<InteractTrigger>();
            trigger.interactable = true; trigger.interactCooldown = false;
            trigger.twoHandedItemAllowed = true;
            trigger.hoverTip = hint; trigger.onInteract = new InteractEvent();
            if (interact != null) trigger.onInteract.AddListener(delegate(PlayerControllerB player) { interact(player); });
            return trigger;
        }

        /// <summary>
        /// The first use opens the register panel and switches both hints to confirmation; a second
        /// use while open goes to Confirm, so pressing E twice at the counter asks to pay.
        /// </summary>
        private void Open(PlayerControllerB player)
        {
            if (player != ShopPlugin.LocalPlayer || player.isPlayerDead) return;
            if (opened) { Confirm(); return; }
            opened = true;
            register.hoverTip = ShopLanguage.T("Confirm purchase : [E]");
            basketTrigger.hoverTip = register.hoverTip;
        }

        /// <summary>
        /// Sends a checkout only while the shop is open and the basket is not empty.
        /// </summary>
        private void Confirm()
        {
            if (plugin.Status.Open && plugin.Status.Basket != 0) plugin.SendBasketAction(BasketAction.Checkout, ProductId.None, 0);
        }

        /// <summary>
        /// Returns true only when the panel was open, letting the caller tell whether this call
        /// changed anything.
        /// </summary>
        internal bool Close()
        {
            if (!opened) return false;
            opened = false;
            if (register) register.hoverTip = ShopLanguage.T("Check basket : [E]");
            if (basketTrigger) basketTrigger.hoverTip = ShopLanguage.T("Check basket : [E]");
            return true;
        }

        /// <summary>
        /// Per-frame keys for the open register panel. Esc closes it; Enter pays; digits 1 and 2
        /// remove the first and second basket rows.
        /// </summary>
        internal void HandleInput()
        {
            if (!opened) return;
            PlayerControllerB player = ShopPlugin.LocalPlayer;
            // The panel closes when the player is gone, dead, typing, at the terminal, or more
            // than 3 m from the till (squared distance above 9).
            if (!player || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu
                || (player.transform.position - RegisterAt(root.transform.position)).sqrMagnitude > 9f) { Close(); return; }
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (keyboard.escapeKey.wasPressedThisFrame) { Close(); return; }
            // While an order is pending, Esc still closes but paying and removing are ignored.
            if (plugin.WaitingForOrder) return;
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) { Confirm(); return; }
            if (keyboard.digit1Key.wasPressedThisFrame) { Remove(0); return; }
            if (keyboard.digit2Key.wasPressedThisFrame) Remove(1);
        }

        /// <summary>
        /// index counts only products with a non-zero level in BasketProducts order, so 0 is the
        /// first register row and 1 the second; an index past the end sends nothing.
        /// </summary>
        private void Remove(int index)
        {
            foreach (Product product in BasketProducts(plugin.Status))
            {
                byte level = product.LevelIn(plugin.Status.Basket);
                if (level == 0) continue;
                if (index-- == 0) { plugin.SendBasketAction(BasketAction.Remove, product.Id, level); return; }
            }
        }

        /// <summary>
        /// Yields the basket's products with the first-added one first, then the others in catalog
        /// order, skipping the first so it is not listed twice. ShowBasket, DrawRegister and Remove
        /// all use this order, so counter slots, rows and keys agree.
        /// </summary>
        private static IEnumerable<Product> BasketProducts(ShopStatus status)
        {
            Product first = Product.Find(status.FirstBasketAbility);
            if (first != null && first.LevelIn(status.Basket) != 0) yield return first;
            foreach (Product product in Product.Catalog)
            {
                if (!ReferenceEquals(product, first) && product.LevelIn(status.Basket) != 0) yield return product;
            }
        }

        /// <summary>
        /// Draws only on Repaint events and only when the shopping UI may show. The GUI is scaled
        /// to a 1080-high layout clamped to 0.68..2.5: at 1440 pixels the scale is 1.333 and a
        /// 2560-wide screen lays out as 1920 wide. The matrix is restored in finally, which also
        /// covers the early return.
        /// </summary>
        internal void Draw()
        {
            PlayerControllerB player = ShopPlugin.LocalPlayer;
            if (Event.current.type != EventType.Repaint || !CanShowShoppingUi(player)) return;
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.68f, 2.5f);
            Matrix4x4 previousMatrix = GUI.matrix;
            GUI.matrix = previousMatrix * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                if (opened) { DrawRegister(Screen.width / scale, Screen.height / scale); return; }
                DrawBasketSummary(Screen.width / scale);
                ProductDisplay display;
                // With the register closed, the product card appears only while the player hovers
                // a product trigger.
                if (TryGetFocusedOffer(player, out display)) DrawProductCard(Product.Find(display.Item), display.Level, Screen.width / scale, Screen.height / scale);
            }
            finally { GUI.matrix = previousMatrix; }
        }

        /// <summary>
        /// Requires a shop in the status, a living controlled local player outside the terminal and
        /// quick menu, and the player's position inside the shop box.
        /// </summary>
        private bool CanShowShoppingUi(PlayerControllerB player)
        {
            return plugin.Status.HasShop && player && player.isPlayerControlled && !player.isPlayerDead && !player.inTerminalMenu
                && (!player.quickMenuManager || !player.quickMenuManager.isMenuOpen) && Inside(player.transform.position, root.transform.position);
        }

        /// <summary>
        /// Finds the product display for the trigger the player is hovering. It fails while the
        /// register panel is open or the player cannot act, and when the hovered trigger is not a
        /// product trigger.
        /// </summary>
        internal bool TryGetFocusedOffer(PlayerControllerB player, out ProductDisplay display)
        {
            display = new ProductDisplay();
            if (opened || !player || !player.isPlayerControlled || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu
                || (player.quickMenuManager && player.quickMenuManager.isMenuOpen)
                || !Inside(player.transform.position, root.transform.position) || !player.hoveringOverTrigger) return false;
            return productsByTrigger.TryGetValue(player.hoveringOverTrigger, out display);
        }

        /// <summary>
        /// Music plays only while both the player and their camera are inside the shop; the basket
        /// preview follows the same visibility as the shopping UI.
        /// </summary>
        internal void UpdateAtmosphere(PlayerControllerB player, float volume)
        {
            Camera camera = player && !player.isPlayerDead && player.isPlayerControlled
                ? player.gameplayCamera : null;
            Vector3 shopPosition = root.transform.position;
            music.Update(camera && Inside(player.transform.position, shopPosition)
                && Inside(camera.transform.position, shopPosition), volume);
            UpdateBasketPreview(CanShowShoppingUi(player));
        }

        /// <summary>
        /// Axis-aligned box in root space: x within ±6.91, the inner face of the front and back
        /// walls, z within ±4.32, and y from 0.2 below the root to RoofBottom. A point at local
        /// (6.95, 1, 0) is outside.
        /// </summary>
        internal static bool Inside(Vector3 point, Vector3 shopPosition)
        {
            Vector3 p = point - shopPosition;
            return Mathf.Abs(p.x) < 6.91f && Mathf.Abs(p.z) < 4.32f && p.y >= -0.2f && p.y < RoofBottom;
        }

        /// <summary>
        /// Product card drawn to the right of the screen centre, clamped to stay 12 from the right
        /// edge. The state line compares the basket's tier for this product with the card's tier:
        /// the same tier is already in the basket, zero means add, anything else means change tier.
        /// </summary>
        private void DrawProductCard(Product product, byte level, float screenWidth, float screenHeight)
        {
            if (title == null) MakeStyles();
            float width = Mathf.Min(346f, screenWidth - 24f);
            float x = Mathf.Min(screenWidth * 0.5f + 42f, screenWidth - width - 12f);
            float y = screenHeight * 0.5f - 70f;
            float innerWidth = width - 27f;
            GUIContent body = new GUIContent(product.Description(level, plugin.ProductKeyName(product)));
            float bodyHeight = Mathf.Max(66f, copy.CalcHeight(body, innerWidth));
            Rect panel = new Rect(x, y, width, bodyHeight + 99f);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.035f, 0.07f, 0.055f, 0.96f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = new Color(0.55f, 0.83f, 0.49f);
            GUI.DrawTexture(new Rect(x, y, 4f, panel.height), Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.BeginGroup(new Rect(x + 16f, y + 10f, width - 27f, panel.height - 14f));
            GUI.Label(new Rect(0f, 0f, innerWidth, 31f), product.Title(level), title);
            GUI.Label(new Rect(0f, 34f, innerWidth, 23f), ShopLanguage.Amount(product.Price(level), true), heading);
            GUI.Label(new Rect(0f, 59f, innerWidth, bodyHeight), body, copy);
            byte current = product.LevelIn(plugin.Status.Basket);
            string state = current == level ? ShopLanguage.T("In your basket") : current == 0 ? ShopLanguage.T("[E] Add to basket")
                : ShopLanguage.T("[E] Change tier in basket");
            GUI.Label(new Rect(0f, bodyHeight + 63f, innerWidth, 22f), state, copy);
            GUI.EndGroup();
        }

        /// <summary>
        /// Built lazily from GUI.skin during drawing; heading is the copy style in bold, and the
        /// checkout styles derive from both.
        /// </summary>
        private void MakeStyles()
        {
            title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 23 };
            copy = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
            heading = new GUIStyle(copy) { fontStyle = FontStyle.Bold };
        }

        /// <summary>
        /// Order matters: music and emotes are released first, the preview handler is removed
        /// before the camera's root goes, then the root hierarchy is destroyed, followed by the
        /// baked cashier mesh, the colour materials and every asset in signAssets.
        /// </summary>
        public void Dispose()
        {
            music.Dispose();
            if (cashierEmotes != null) cashierEmotes.Dispose();
            DisposeBasketPreview();
            if (root) UnityEngine.Object.Destroy(root);
            if (cashierMesh) UnityEngine.Object.Destroy(cashierMesh);
            foreach (Material material in materials.Values) UnityEngine.Object.Destroy(material);
            foreach (UnityEngine.Object asset in signAssets) UnityEngine.Object.Destroy(asset);
        }
    }
}
