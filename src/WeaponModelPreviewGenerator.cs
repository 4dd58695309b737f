/*
 * Renders 3D-staged weapon prefabs into render textures so UI can show a weapon with its skin and
 * attachments. Two channels exist: a small HUD stage and a larger workbench stage, each an
 * isolated root with its own orthographic camera, render texture and weapon instance.
 * GetPreviewTexture picks a channel and builds a cache key from the weapon's name, skin, sorted
 * attachments and optional preview attachment. The model is rebuilt only when that key changes or
 * the instance or texture is gone. A rebuild instantiates the view prefab, disables gameplay
 * components, mounts attachments on named sockets, swaps in an unlit sprite material and fits the
 * camera to the sprite bounds. Scene loads and ForceRefresh clear both keys and instances, so the
 * next request rebuilds.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Unity.Netcode;
using System.Collections.Generic;
using System.Text;

public class WeaponModelPreviewGenerator : MonoBehaviour
{
    /// <summary>
    /// Auto lets GetOrRenderPreview choose: workbench when a preview attachment is given or the
    /// requested width exceeds 512, HUD otherwise.
    /// </summary>
    public enum PreviewChannel
    {
        Auto = 0,
        HUD = 1,
        Workbench = 2
    }

    private static WeaponModelPreviewGenerator _instance;
    /// <summary>
    /// Lazily creates a persistent host object. AddComponent runs Awake, which assigns _instance
    /// and calls Init. The Init call that follows returns at its guard, because both stage roots
    /// already exist.
    /// </summary>
    public static WeaponModelPreviewGenerator Instance
    {
        get
        {
            if (_instance == null)
            {
                var obj = new GameObject("WeaponModelPreviewGenerator");
                DontDestroyOnLoad(obj);
                _instance = obj.AddComponent<WeaponModelPreviewGenerator>();
                _instance.Init();
            }
            return _instance;
        }
    }

    // Fixed, alone stages far from the world
    private readonly Vector3 _hudStagePos = new Vector3(8800f, 8800f, 8800f);
    /// <summary>
    /// Key of the model currently on the HUD stage. Empty forces the next request to rebuild.
    /// </summary>
    private string               _lastHudKey     = "";

    /// <summary>
    /// The stages sit 400 units apart on every axis, far outside each camera's 50-unit clip range,
    /// so neither camera sees the other stage's model even though both cull the same layer.
    /// </summary>
    private readonly Vector3 _workbenchStagePos = new Vector3(9200f, 9200f, 9200f);
    private string               _lastWorkbenchKey  = "";

    private GameObject _hudStageRoot;
    private Camera _hudCam;
    private RenderTexture _hudRt;

    private GameObject _workbenchStageRoot;
    private Camera _workbenchCam;
    private RenderTexture _workbenchRt;

    /// <summary>
    /// Fallback for Init: when the layer name lookup returns -1, layer 2 is used.
    /// </summary>
    private int _previewLayer = 2; // Layer "Ignore Raycast"

    private void Awake()
    {
        // A second component, such as one placed in a scene, destroys its own object so only the
        // first instance owns the stages.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }
        _instance = this;
        DontDestroyOnLoad(gameObject);
        Init();
    }

    private void Init()
    {
        // Init is idempotent. It runs from Awake, the Instance getter and every GetOrRenderPreview
        // call, and after the first run it only returns here.
        if (_hudStageRoot != null && _workbenchStageRoot != null) return;

        _previewLayer = LayerMask.NameToLayer("Ignore Raycast");
        if (_previewLayer == -1) _previewLayer = 2;

        // 1) HUD stage and camera
        if (_hudStageRoot == null)
        {
            _hudStageRoot = new GameObject("HUD_PreviewStage");
            _hudStageRoot.transform.SetParent(transform);
            _hudStageRoot.transform.position = _hudStagePos;
            // Only the stage root is layered here. Weapon instances are layered separately when
            // built, and that layer is what the camera's culling mask matches.
            SetLayerRecursively(_hudStageRoot, _previewLayer);

            GameObject camObj = new GameObject("HUD_PreviewCamera");
            camObj.transform.SetParent(_hudStageRoot.transform);
            // The camera sits 10 units behind the stage origin and looks along +Z at the spot
            // where models are placed at local zero, well inside the 0.1 to 50 clip range.
            camObj.transform.localPosition = new Vector3(0f, 0f, -10f);
            camObj.transform.localRotation = Quaternion.identity;

            _hudCam = camObj.AddComponent<Camera>();
            _hudCam.orthographic = true;
            // Placeholder size. BuildHudModel replaces it with a size fitted to the weapon's
            // bounds.
            _hudCam.orthographicSize = 0.5f;
            _hudCam.nearClipPlane = 0.1f;
            _hudCam.farClipPlane = 50f;
            _hudCam.clearFlags = CameraClearFlags.SolidColor;
            // Clearing to fully transparent black leaves alpha zero around the weapon, so the
            // texture composites over UI without a background box.
            _hudCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _hudCam.allowHDR = false;
            _hudCam.allowMSAA = false;
            // The low depth orders this camera before cameras of higher depth. The culling mask
            // restricts it to the preview layer alone.
            _hudCam.depth = -50f;
            _hudCam.cullingMask = 1 << _previewLayer;
            _hudCam.enabled = true;

            // URP per-camera data turns off shadows, post-processing and antialiasing. A zero
            // volume mask keeps scene volumes from tinting the preview.
            var hudCamData = camObj.GetComponent<UniversalAdditionalCameraData>();
            if (hudCamData == null) hudCamData = camObj.AddComponent<UniversalAdditionalCameraData>();
            hudCamData.renderShadows = false;
            hudCamData.renderPostProcessing = false;
            hudCamData.volumeLayerMask = 0;
            hudCamData.antialiasing = AntialiasingMode.None;

            // A 2:1 texture with a 16-bit depth buffer. BuildHudModel derives its framing aspect
            // from these dimensions.
            _hudRt = new RenderTexture(512, 256, 16, RenderTextureFormat.ARGB32);
            _hudRt.antiAliasing = 1;
            _hudRt.filterMode = FilterMode.Bilinear;
            _hudRt.Create();
            _hudCam.targetTexture = _hudRt;
        }

        // 2) Workbench stage and camera
        if (_workbenchStageRoot == null)
        {
            _workbenchStageRoot = new GameObject("Workbench_PreviewStage");
            _workbenchStageRoot.transform.SetParent(transform);
            _workbenchStageRoot.transform.position = _workbenchStagePos;
            SetLayerRecursively(_workbenchStageRoot, _previewLayer);

            GameObject camObj = new GameObject("Workbench_PreviewCamera");
            camObj.transform.SetParent(_workbenchStageRoot.transform);
            camObj.transform.localPosition = new Vector3(0f, 0f, -10f);
            camObj.transform.localRotation = Quaternion.identity;

            _workbenchCam = camObj.AddComponent<Camera>();
            _workbenchCam.orthographic = true;
            _workbenchCam.orthographicSize = 0.5f;
            _workbenchCam.nearClipPlane = 0.1f;
            _workbenchCam.farClipPlane = 50f;
            _workbenchCam.clearFlags = CameraClearFlags.SolidColor;
            _workbenchCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _workbenchCam.allowHDR = false;
            _workbenchCam.allowMSAA = false;
            _workbenchCam.depth = -49f;
            _workbenchCam.cullingMask = 1 << _previewLayer;
            _workbenchCam.enabled = true;

            var workbenchCamData = camObj.GetComponent<UniversalAdditionalCameraData>();
            if (workbenchCamData == null) workbenchCamData = camObj.AddComponent<UniversalAdditionalCameraData>();
            workbenchCamData.renderShadows = false;
            workbenchCamData.renderPostProcessing = false;
            workbenchCamData.volumeLayerMask = 0;
            workbenchCamData.antialiasing = AntialiasingMode.None;

            // Twice the HUD resolution, with the same 2:1 aspect, so the framing maths behaves
            // identically.
            _workbenchRt = new RenderTexture(1024, 512, 16, RenderTextureFormat.ARGB32);
            _workbenchRt.antiAliasing = 1;
            _workbenchRt.filterMode = FilterMode.Bilinear;
            _workbenchRt.Create();
            _workbenchCam.targetTexture = _workbenchRt;
        }
    }


    private void OnEnable()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // Every scene load discards both built models and keys, so the next request
        // re-instantiates from current data.
        ForceRefresh();
    }

    private GameObject _hudWeaponInstance;
    private GameObject _workbenchWeaponInstance;

    private void OnDestroy()
    {
        // Each texture is released before destruction to free its GPU memory.
        if (_hudRt != null)
        {
            _hudRt.Release();
            Destroy(_hudRt);
        }
        if (_workbenchRt != null)
        {
            _workbenchRt.Release();
            Destroy(_workbenchRt);
        }
    }

    /// <summary>
    /// Static and a no-op when no instance exists. Empty keys plus null instances make both
    /// needsRebuild checks true on the next request. DestroyImmediate removes the models at once
    /// rather than at frame end.
    /// </summary>
    public static void ForceRefresh()
    {
        if (_instance == null) return;
        _instance._lastHudKey = "";
        _instance._lastWorkbenchKey = "";
        
        if (_instance._hudWeaponInstance != null)
        {
            DestroyImmediate(_instance._hudWeaponInstance);
            _instance._hudWeaponInstance = null;
        }
        if (_instance._workbenchWeaponInstance != null)
        {
            DestroyImmediate(_instance._workbenchWeaponInstance);
            _instance._workbenchWeaponInstance = null;
        }
    }



    private static Material _unlitSpriteMat;

    /// <summary>
    /// Returns null for a missing item or data, and the item's static icon for non-weapons. Width
    /// only influences Auto channel selection and height is not used, because the textures have
    /// fixed sizes.
    /// </summary>
    public static Texture GetPreviewTexture(InventoryItem weapon, int width = 1024, int height = 512, InventoryItem previewAtt = null, PreviewChannel channel = PreviewChannel.Auto)
    {
        if (weapon == null || weapon.data == null) return null;
        var wd = weapon.data as WeaponData;
        if (wd == null) return weapon.data.icon;

        return Instance.GetOrRenderPreview(weapon, wd, previewAtt, channel, width, height);
    }

    private Texture GetOrRenderPreview(InventoryItem weapon, WeaponData wd, InventoryItem previewAtt, PreviewChannel channel, int width, int height)
    {
        Init();

        // Example: Auto with width 1024 picks the workbench. Auto with width 256 and no preview
        // attachment picks the HUD. Workbench or HUD forces that channel.
        bool forceWorkbench = (channel == PreviewChannel.Workbench) || (channel == PreviewChannel.Auto && (previewAtt != null || width > 512));

        if (forceWorkbench)
        {
            string wKey = BuildCacheKey(weapon, previewAtt);
            // Besides a key change, a rebuild happens when the instance is null, which includes a
            // prefab that could not be resolved and so retries each call, or when the texture has
            // lost its GPU storage.
            bool needsRebuild = (wKey != _lastWorkbenchKey || _workbenchWeaponInstance == null || !_workbenchRt.IsCreated());
            if (needsRebuild)
            {
                _lastWorkbenchKey = wKey;
                BuildWorkbenchModel(weapon, wd, previewAtt);
            }
            // The same live texture object is returned to every caller on this channel. A later
            // request with a different key re-renders into it.
            if (_workbenchRt != null && _workbenchRt.IsCreated()) return _workbenchRt;
        }
        else
        {
            // The HUD key ignores the preview attachment, so only the equipped setup is shown
            // here.
            string hKey = BuildCacheKey(weapon, null);
            bool needsRebuild = (hKey != _lastHudKey || _hudWeaponInstance == null || !_hudRt.IsCreated());
            if (needsRebuild)
            {
                _lastHudKey = hKey;
                BuildHudModel(weapon, wd);
            }
            if (_hudRt != null && _hudRt.IsCreated()) return _hudRt;
        }

        // Reached when the channel's texture is missing or not created. The static icon is used
        // instead.
        return wd.icon;
    }

    /// <summary>
    /// Attachment slots are sorted so dictionary order cannot change the key. Example: name
    /// "Rifle", null skin, slots {3: Grip, 0: Scope} gives "Rifle|default|0:Scope;3:Grip;". A
    /// preview attachment appends "+PREV:" and its name. Entries with null data are skipped.
    /// </summary>
    private string BuildCacheKey(InventoryItem weapon, InventoryItem previewAtt)
    {
        if (weapon == null || weapon.data == null) return "";
        StringBuilder sb = new StringBuilder();
        sb.Append(weapon.data.itemName).Append('|').Append(weapon.skinId ?? "default").Append('|');
        if (weapon.attachments != null && weapon.attachments.Count > 0)
        {
            List<int> keys = new List<int>(weapon.attachments.Keys);
            keys.Sort();
            for (int i = 0; i < keys.Count; i++)
            {
                int key = keys[i];
                InventoryItem att = weapon.attachments[key];
                if (att != null && att.data != null)
                {
                    sb.Append(key).Append(':').Append(att.data.itemName).Append(';');
                }
            }
        }
        if (previewAtt != null && previewAtt.data != null)
        {
            sb.Append("+PREV:").Append(previewAtt.data.itemName);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Destroys the previous model first. A skin variant's prefab overrides the weapon's own. If
    /// neither exists, it returns with the instance left null.
    /// </summary>
    private void BuildHudModel(InventoryItem weapon, WeaponData wd)
    {
        if (_hudWeaponInstance != null)
        {
            DestroyImmediate(_hudWeaponInstance);
            _hudWeaponInstance = null;
        }

        GameObject prefab = wd.viewPrefab;
        WeaponSkinVariant var = wd.GetVariantById(weapon.skinId);
        if (var != null && var.viewPrefab != null) prefab = var.viewPrefab;
        if (prefab == null) return;

        _hudWeaponInstance = UnityEngine.Object.Instantiate(prefab, _hudStageRoot.transform);
        _hudWeaponInstance.transform.localPosition = Vector3.zero;
        _hudWeaponInstance.transform.localRotation = Quaternion.identity;

        var localVm = PlayerWeaponViewModel.LocalInstance;
        // Uses the local player's view-model scale so the preview matches in-hand proportions.
        // Without a local player it falls back to unit scale.
        _hudWeaponInstance.transform.localScale = localVm != null ? localVm.weaponScale : Vector3.one;

        SetLayerRecursively(_hudWeaponInstance, _previewLayer);
        // Disables scripts, physics, audio and lights on the copy so it only serves as a visual.
        CleanComponents(_hudWeaponInstance);

        // Only the first active SpriteRenderer receives the skin. The variant's hand sprite wins.
        // Otherwise a sprite is built from the icon texture with a centred pivot at 100 pixels per
        // unit.
        var baseSr = _hudWeaponInstance.GetComponentInChildren<SpriteRenderer>();
        if (baseSr != null)
        {
            baseSr.color = Color.white;
            if (var != null)
            {
                if (var.handSprite != null)
                {
                    baseSr.sprite = var.handSprite;
                }
                else if (var.icon != null)
                {
                    baseSr.sprite = Sprite.Create(var.icon, new Rect(0, 0, var.icon.width, var.icon.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
        }

        // Empties every known socket so children baked into the prefab don't show alongside the
        // item's actual attachments.
        ClearAllSockets(_hudWeaponInstance);

        if (weapon.attachments != null)
        {
            foreach (var kvp in weapon.attachments)
            {
                var att = kvp.Value;
                if (att != null && att.data != null && att.data.attachmentViewPrefab != null)
                {
                    MountAttachment(_hudWeaponInstance, att, att.data.attachmentArchetype, false, _previewLayer);
                }
            }
        }

        // Unlit materials make the sprites render at full colour on a stage that has no lights.
        ApplyUnlitMaterials(_hudWeaponInstance);

        // Dynamic orthographic framing based on true bounds (ignoring clutter)
        Bounds bounds = CalculateHierarchyBounds(_hudWeaponInstance);
        // Bounds at or below 0.001 on either axis leave the camera's previous position and size in
        // place.
        if (bounds.size.x > 0.001f && bounds.size.y > 0.001f)
        {
            Vector3 center = bounds.center;
            // Centres the camera on the bounds but keeps it 10 units in front of the stage plane.
            _hudCam.transform.position = new Vector3(center.x, center.y, _hudStagePos.z - 10f);
            float aspect = (float)_hudRt.width / Mathf.Max(1, _hudRt.height);
            float orthoY = bounds.size.y * 0.56f;
            float orthoX = (bounds.size.x / aspect) * 0.56f;
            // Orthographic size is half the visible height, so 0.56 gives a 12% margin. Example:
            // aspect 512/256 = 2 and bounds 1.6 by 0.4 give orthoY 0.224 and orthoX 0.8 / 2 × 0.56
            // = 0.448, so size 0.448. The floor of 0.15 stops tiny items from filling the frame.
            _hudCam.orthographicSize = Mathf.Max(orthoY, orthoX, 0.15f);
        }
    }


    /// <summary>
    /// Follows the HUD build, but a preview attachment takes over its archetype's socket and is
    /// drawn tinted on top of the equipped setup.
    /// </summary>
    private void BuildWorkbenchModel(InventoryItem weapon, WeaponData wd, InventoryItem previewAtt)
    {
        if (_workbenchWeaponInstance != null)
        {
            DestroyImmediate(_workbenchWeaponInstance);
            _workbenchWeaponInstance = null;
        }

        GameObject prefab = wd.viewPrefab;
        WeaponSkinVariant var = wd.GetVariantById(weapon.skinId);
        if (var != null && var.viewPrefab != null) prefab = var.viewPrefab;
        if (prefab == null) return;

        _workbenchWeaponInstance = UnityEngine.Object.Instantiate(prefab, _workbenchStageRoot.transform);
        _workbenchWeaponInstance.transform.localPosition = Vector3.zero;
        _workbenchWeaponInstance.transform.localRotation = Quaternion.identity;

        var localVm = PlayerWeaponViewModel.LocalInstance;
        _workbenchWeaponInstance.transform.localScale = localVm != null ? localVm.weaponScale : Vector3.one;

        SetLayerRecursively(_workbenchWeaponInstance, _previewLayer);
        CleanComponents(_workbenchWeaponInstance);

        var baseSr = _workbenchWeaponInstance.GetComponentInChildren<SpriteRenderer>();
        if (baseSr != null)
        {
            baseSr.color = Color.white;
            if (var != null)
            {
                if (var.handSprite != null)
                {
                    baseSr.sprite = var.handSprite;
                }
                else if (var.icon != null)
                {
                    baseSr.sprite = Sprite.Create(var.icon, new Rect(0, 0, var.icon.width, var.icon.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
        }

        ClearAllSockets(_workbenchWeaponInstance);

        if (weapon.attachments != null)
        {
            foreach (var kvp in weapon.attachments)
            {
                var att = kvp.Value;
                if (att != null && att.data != null && att.data.attachmentViewPrefab != null)
                {
                    // An equipped attachment is skipped when it shares the preview's archetype.
                    // For example, an equipped sight is left off while another sight is previewed,
                    // so the socket shows only the candidate.
                    if (previewAtt == null || previewAtt.data == null || previewAtt.data.attachmentArchetype != att.data.attachmentArchetype)
                    {
                        MountAttachment(_workbenchWeaponInstance, att, att.data.attachmentArchetype, false, _previewLayer);
                    }
                }
            }
        }

        if (previewAtt != null && previewAtt.data != null && previewAtt.data.attachmentViewPrefab != null)
        {
            // Mounted after the equipped attachments with isPreview true, which applies the gold
            // tint.
            MountAttachment(_workbenchWeaponInstance, previewAtt, previewAtt.data.attachmentArchetype, true, _previewLayer);
        }

        ApplyUnlitMaterials(_workbenchWeaponInstance);

        // Dynamic orthographic framing based on true bounds (ignoring socket clutter)
        Bounds bounds = CalculateHierarchyBounds(_workbenchWeaponInstance);
        if (bounds.size.x > 0.001f && bounds.size.y > 0.001f)
        {
            Vector3 center = bounds.center;
            _workbenchCam.transform.position = new Vector3(center.x, center.y, _workbenchStagePos.z - 10f);
            float aspect = (float)_workbenchRt.width / Mathf.Max(1, _workbenchRt.height);
            float orthoY = bounds.size.y * 0.56f;
            float orthoX = (bounds.size.x / aspect) * 0.56f;
            _workbenchCam.orthographicSize = Mathf.Max(orthoY, orthoX, 0.15f);
        }
    }

    /// <summary>
    /// Covers six fixed socket names. Children are destroyed last to first because DestroyImmediate
    /// shrinks childCount at once, which would shift indices in a forward loop.
    /// </summary>
    private void ClearAllSockets(GameObject weaponInstance)
    {
        if (weaponInstance == null) return;
        string[] sockets = { "Socket_Sight", "Socket_Muzzle", "Socket_Grip", "Socket_Laser", "Socket_Stock", "Socket_Magazine" };
        foreach (var socketName in sockets)
        {
            Transform t = FindChildRecursive(weaponInstance.transform, socketName);
            if (t != null)
            {
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    DestroyImmediate(t.GetChild(i).gameObject);
                }
            }
        }
    }

    private void MountAttachment(GameObject weaponInstance, InventoryItem att, AttachmentArchetype arch, bool isPreview, int layer)
    {
        if (weaponInstance == null || att == null || att.data == null) return;
        GameObject viewPrefab = att.data.attachmentViewPrefab;
        if (viewPrefab == null) return;

        // The socket is found by the archetype's enum name, for example "Socket_Sight". A prefab
        // without that socket gets nothing mounted.
        string socketName = "Socket_" + arch.ToString();
        Transform socketTransform = FindChildRecursive(weaponInstance.transform, socketName);
        if (socketTransform == null) return;

        // Empties the socket first, so a socket holds at most one attachment.
        for (int i = socketTransform.childCount - 1; i >= 0; i--)
        {
            DestroyImmediate(socketTransform.GetChild(i).gameObject);
        }

        GameObject attInst = UnityEngine.Object.Instantiate(viewPrefab, socketTransform);
        attInst.transform.localPosition = Vector3.zero;
        attInst.transform.localRotation = Quaternion.identity;

        // Uses 0.07 when there is no local view model or the archetype has no case below.
        Vector3 targetScale = new Vector3(0.07f, 0.07f, 0.07f);
        var localVm = PlayerWeaponViewModel.LocalInstance;
        if (localVm != null)
        {
            switch (arch)
            {
                case AttachmentArchetype.Sight: targetScale = localVm.sightScaleModifier; break;
                case AttachmentArchetype.Muzzle: targetScale = localVm.muzzleScaleModifier; break;
                case AttachmentArchetype.Grip: targetScale = localVm.gripScaleModifier; break;
                case AttachmentArchetype.Laser: targetScale = localVm.laserScaleModifier; break;
                case AttachmentArchetype.Stock: targetScale = localVm.stockScaleModifier; break;
            }
        }
        attInst.transform.localScale = targetScale;
        SetLayerRecursively(attInst, layer);
        CleanComponents(attInst);

        Transform anchor = FindChildRecursive(attInst.transform, "AnchorPoint");
        if (anchor != null)
        {
            Vector3 diff = attInst.transform.position - anchor.position;
            // Moving the root by root minus anchor lands the anchor on the socket. Example: an
            // anchor 0.2 right of the root shifts the root 0.2 left.
            attInst.transform.position = attInst.transform.position + diff;
        }

        var attSrs = attInst.GetComponentsInChildren<SpriteRenderer>(true);
        var weaponSr = weaponInstance.GetComponentInChildren<SpriteRenderer>();
        for (int i = 0; i < attSrs.Length; i++)
        {
            if (weaponSr != null)
            {
                attSrs[i].sortingLayerID = weaponSr.sortingLayerID;
                // Each attachment sprite is sorted on the weapon's first sprite's layer, one order
                // above it.
                attSrs[i].sortingOrder = weaponSr.sortingOrder + 1; // Forced dynamically above the weapon base
            }
            if (isPreview)
                attSrs[i].color = new Color(1f, 0.85f, 0.25f, 0.95f);
            else
                attSrs[i].color = Color.white;
        }
    }

    /// <summary>
    /// The material is static and shared by every preview. It tries the built-in sprite shader,
    /// then the URP 2D unlit one. If neither is found it stays null and ApplyUnlitMaterials does
    /// nothing.
    /// </summary>
    private static Material GetUnlitSpriteMaterial()
    {
        if (_unlitSpriteMat == null)
        {
            var sh = Shader.Find("Sprites/Default");
            if (sh == null)
                sh = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if (sh != null)
                _unlitSpriteMat = new Material(sh);
        }
        return _unlitSpriteMat;
    }

    private static void ApplyUnlitMaterials(GameObject root)
    {
        var m = GetUnlitSpriteMaterial();
        if (m == null || root == null) return;
        // Inactive children are included, so objects enabled later also render unlit.
        var srs = root.GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < srs.Length; i++)
        {
            if (srs[i] != null) srs[i].sharedMaterial = m;
        }
    }

    /// <summary>
    /// Each component category sits in its own try with an empty catch, so an exception in one
    /// category doesn't stop the categories after it.
    /// </summary>
    private static void CleanComponents(GameObject root)
    {
        if (root == null) return;
        try
        {
            var behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] != null) behaviours[i].enabled = false;
            }
        }
        catch { }

        try
        {
            var networkObjects = root.GetComponentsInChildren<NetworkObject>(true);
            for (int i = 0; i < networkObjects.Length; i++)
            {
                if (networkObjects[i] != null) networkObjects[i].enabled = false;
            }
        }
        catch { }

        try
        {
            var colliders = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null) colliders[i].enabled = false;
            }
        }
        catch { }

        try
        {
            var rbs = root.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] != null)
                {
                    // Kinematic, with gravity and collisions off, keeps physics from moving the
                    // model off its framed position.
                    rbs[i].isKinematic = true;
                    rbs[i].useGravity = false;
                    rbs[i].detectCollisions = false;
                }
            }
        }
        catch { }

        try
        {
            var audioSources = root.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < audioSources.Length; i++)
            {
                if (audioSources[i] != null)
                {
                    audioSources[i].Stop();
                    audioSources[i].enabled = false;
                }
            }
        }
        catch { }

        try
        {
            var lights = root.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null) lights[i].enabled = false;
            }
        }
        catch { }
    }

    /// <summary>
    /// Gathers renderers on inactive objects too. Only the renderer's own enabled flag and a
    /// non-null sprite filter them.
    /// </summary>
    private Bounds CalculateHierarchyBounds(GameObject root)
    {
        if (root == null) return new Bounds(Vector3.zero, Vector3.zero);

        SpriteRenderer[] renderers = root.GetComponentsInChildren<SpriteRenderer>(true);
        Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
        bool hasBounds = false;

        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null && renderers[i].enabled && renderers[i].sprite != null)
            {
                if (!hasBounds)
                {
                    // Seeds from the first real bounds. Encapsulating into the zero box at origin
                    // would stretch the bounds back to the world origin, far from the stages.
                    bounds = renderers[i].bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }
        }

        // With no usable sprite, returns a unit box at the root. On a 2:1 texture it frames to
        // size 0.56, from 1 × 0.56 vertically.
        if (!hasBounds) return new Bounds(root.transform.position, Vector3.one);
        return bounds;
    }

    /// <summary>
    /// Depth-first search that checks the node itself before its children and returns the first
    /// match.
    /// </summary>
    private Transform FindChildRecursive(Transform parent, string name)
    {
        if (parent == null) return null;
        if (parent.name == name) return parent;
        for (int i = 0; i < parent.childCount; i++)
        {
            var found = FindChildRecursive(parent.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Applies the layer to the object and every descendant, since a camera's culling mask checks
    /// each renderer's own layer.
    /// </summary>
    private static void SetLayerRecursively(GameObject obj, int layer)
    {
        if (obj == null) return;
        obj.layer = layer;
        for (int i = 0; i < obj.transform.childCount; i++)
        {
            SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer);
        }
    }
}
