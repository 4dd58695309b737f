/*
 * Renders the camera into a small point-filtered RenderTexture. OnGUI then stretches it over the
 * screen and layers generated textures on top: black crush, a tiled Bayer dither, a phosphor
 * checkerboard and a radial vignette, followed by a 2-pixel bezel. A static switch saved under the
 * PlayerPrefs key "RetroVisualsEnabled" controls every instance. The render target is attached
 * only while NetworkMenu.IsGameActive is true, and the buffer is freed whenever the component is
 * disabled.
 */
using System;
using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(Camera))]
public class RetroTerminalVisuals : MonoBehaviour
{
private Camera _camera;
private RenderTexture _lowResBuffer;
private Texture2D _bayerMatrixTex;
private Texture2D _phosphorGridTex;
private Texture2D _lensVignetteTex;
private Texture2D _blackCrushTex;

[Header("--- 1. РАЗРЕШЕНИЕ РЕНДЕРА (PIXEL CRUNCH) ---")]
[Range(240, 1920)]
public int targetHorizontalResolution = 640;
public bool lock16x9Aspect = true;

[Header("--- 2. АППАРАТНЫЙ ДИЗЕРИНГ 90-х (BAYER MATRIX) ---")]
[Range(0f, 1f)]
public float ditherIntensity = 0.10f;
[Range(1, 4)]
public int ditherPixelScale = 1;

[Header("--- 3. ГЛУБОКИЙ КОНТРАСТ И ЧЕРНЕНИЕ ТЕНЕЙ (BLACK CRUSH) ---")]
[Range(0f, 0.5f)]
public float blackCrush = 0.0f;
[Range(0f, 0.5f)]
public float contrastBoost = 0.0f;

[Header("--- 4. СЕТКА КИНЕСКОПА И ОБЪЁМ (SHADOW MASK & VIGNETTE) ---")]
[Range(0f, 0.6f)]
public float phosphorGrid = 0.10f;
[Range(0f, 0.8f)]
public float vignetteDepth = 0.10f;

/// <summary>
/// Shared by all instances. Awake and OnEnable reload it from PlayerPrefs, defaulting to on.
/// </summary>
public static bool IsEffectEnabled = true;

private int _cachedWidth = -1;
private int _cachedHeight = -1;

public static void SetEffectEnabled(bool isEnabled)
{
IsEffectEnabled = isEnabled;
PlayerPrefs.SetInt("RetroVisualsEnabled", isEnabled ? 1 : 0);
PlayerPrefs.Save();

RetroTerminalVisuals[] instances = FindObjectsByType<RetroTerminalVisuals>(FindObjectsSortMode.None);
foreach (var instance in instances)
{
if (instance != null)
{
// Setting enabled comes first, because RebuildRenderPipeline returns early while the component is
// disabled.
instance.enabled = isEnabled;
if (!isEnabled)
{
instance.CleanupBuffer();
}
else
{
instance.RebuildRenderPipeline();
}
}
}
}

private void Awake()
{
_camera = GetComponent<Camera>();
IsEffectEnabled = PlayerPrefs.GetInt("RetroVisualsEnabled", 1) == 1;

if (!IsEffectEnabled)
{
CleanupBuffer();
enabled = false;
return;
}

RebuildRenderPipeline();
}

private void OnEnable()
{
// Repeats the Awake check because OnEnable also runs on every re-enable, not just at load.
IsEffectEnabled = PlayerPrefs.GetInt("RetroVisualsEnabled", 1) == 1;
if (!IsEffectEnabled)
{
CleanupBuffer();
enabled = false;
return;
}
RebuildRenderPipeline();
}

private void OnDisable()
{
CleanupBuffer();
}

private void OnDestroy()
{
CleanupBuffer();
CleanupTextures();
}

private void OnValidate()
{
// Inspector edits regenerate the overlay textures at once, in the editor as well because of
// ExecuteAlways.
if (enabled && IsEffectEnabled)
{
RebuildRenderPipeline();
}
}

public void RebuildRenderPipeline()
{
if (!enabled || !IsEffectEnabled) return;

if (_camera == null) _camera = GetComponent<Camera>();

int width = Mathf.Max(160, targetHorizontalResolution);
// With the lock on, 640 gives 640 × 9/16 = 360 rows. Without the lock on a 1920×1200 screen, it
// gives 640 × 0.625 = 400 rows. Mathf.Max guards against a zero width.
int height = lock16x9Aspect ? Mathf.RoundToInt(width * (9f / 16f)) : Mathf.RoundToInt(width * ((float)Screen.height / Mathf.Max(1, Screen.width)));

// The buffer is recreated only when its size changes, but the four overlay textures are
// regenerated on every call.
if (_lowResBuffer == null || _cachedWidth != width || _cachedHeight != height)
{
CleanupBuffer();
_lowResBuffer = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
_lowResBuffer.filterMode = FilterMode.Point;
_lowResBuffer.useMipMap = false;
_lowResBuffer.wrapMode = TextureWrapMode.Clamp;
_lowResBuffer.Create();

_cachedWidth = width;
_cachedHeight = height;
}

if (_camera != null && _camera.targetTexture != _lowResBuffer)
{
_camera.targetTexture = _lowResBuffer;
}

GenerateBayerDitherMatrix();
GeneratePhosphorGridTexture();
GenerateVignetteTexture();
GenerateBlackCrushTexture();
}

public void CleanupBuffer()
{
// The camera is detached before the texture is destroyed, so it never targets a released buffer.
if (_camera != null && _camera.targetTexture == _lowResBuffer)
{
_camera.targetTexture = null;
}

if (_lowResBuffer != null)
{
_lowResBuffer.Release();
DestroyImmediate(_lowResBuffer);
_lowResBuffer = null;
}
}

private void CleanupTextures()
{
if (_bayerMatrixTex != null) DestroyImmediate(_bayerMatrixTex);
if (_phosphorGridTex != null) DestroyImmediate(_phosphorGridTex);
if (_lensVignetteTex != null) DestroyImmediate(_lensVignetteTex);
if (_blackCrushTex != null) DestroyImmediate(_blackCrushTex);
}

private void GenerateBayerDitherMatrix()
{
if (_bayerMatrixTex != null) DestroyImmediate(_bayerMatrixTex);

_bayerMatrixTex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
_bayerMatrixTex.filterMode = FilterMode.Point;
_bayerMatrixTex.wrapMode = TextureWrapMode.Repeat;

float[] thresholds = new float[]
{
0.00f, 0.50f, 0.125f, 0.625f,
0.75f, 0.25f, 0.875f, 0.375f,
0.1875f, 0.6875f, 0.0625f, 0.5625f,
0.9375f, 0.4375f, 0.8125f, 0.3125f
};

Color[] pixels = new Color[16];
for (int i = 0; i < 16; i++)
{
// Alpha = (1 − threshold) × intensity. At intensity 0.10, threshold 0 gives 0.10, and threshold
// 0.9375 gives 0.00625.
float darkening = (1.0f - thresholds[i]) * ditherIntensity;
pixels[i] = new Color(0f, 0f, 0f, darkening);
}

_bayerMatrixTex.SetPixels(pixels);
_bayerMatrixTex.Apply();
}

private void GeneratePhosphorGridTexture()
{
if (_phosphorGridTex != null) DestroyImmediate(_phosphorGridTex);

_phosphorGridTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
_phosphorGridTex.filterMode = FilterMode.Point;
_phosphorGridTex.wrapMode = TextureWrapMode.Repeat;

Color dim = new Color(0f, 0f, 0f, phosphorGrid);
Color clear = Color.clear;

// Forms a 2×2 checkerboard with dim cells on one diagonal.
Color[] pixels = new Color[] { clear, dim, dim, clear };

_phosphorGridTex.SetPixels(pixels);
_phosphorGridTex.Apply();
}

private void GenerateVignetteTexture()
{
if (_lensVignetteTex != null) DestroyImmediate(_lensVignetteTex);

int res = 256;
_lensVignetteTex = new Texture2D(res, res, TextureFormat.RGBA32, false);
_lensVignetteTex.filterMode = FilterMode.Bilinear;
_lensVignetteTex.wrapMode = TextureWrapMode.Clamp;

Color[] pixels = new Color[res * res];
Vector2 center = new Vector2(res * 0.5f, res * 0.5f);
// Distance to a corner, so normalized distance runs from 0 at the center to about 1 at the
// corners.
float maxDist = center.magnitude;

for (int y = 0; y < res; y++)
{
for (int x = 0; x < res; x++)
{
float dist = Vector2.Distance(new Vector2(x, y), center) / maxDist;
// At depth 0.10, a point at half distance gets 0.5^2.6 ≈ 0.165 × 0.10 ≈ 0.017 alpha, while a
// corner gets 0.10.
float shadow = Mathf.Pow(dist, 2.6f) * vignetteDepth;
pixels[y * res + x] = new Color(0f, 0f, 0f, Mathf.Clamp01(shadow));
}
}

_lensVignetteTex.SetPixels(pixels);
_lensVignetteTex.Apply();
}

private void GenerateBlackCrushTexture()
{
if (_blackCrushTex != null) DestroyImmediate(_blackCrushTex);

_blackCrushTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
_blackCrushTex.filterMode = FilterMode.Point;

// Uniform black at the blackCrush alpha, which darkens the whole image equally.
Color darkness = new Color(0f, 0f, 0f, blackCrush);
Color[] pixels = new Color[] { darkness, darkness, darkness, darkness };

_blackCrushTex.SetPixels(pixels);
_blackCrushTex.Apply();
}

private void Update()
{
if (!enabled || !IsEffectEnabled) return;

// Выключаем рендер-текстуру, пока игра не активна
if (!NetworkMenu.IsGameActive)
{
if (_camera != null && _camera.targetTexture != null)
{
_camera.targetTexture = null;
}
return;
}

if (_camera != null && _camera.targetTexture != _lowResBuffer)
{
_camera.targetTexture = _lowResBuffer;
}
}

private void OnGUI()
{
if (!enabled || !IsEffectEnabled || _lowResBuffer == null || !NetworkMenu.IsGameActive) return;

// Scripts with a lower GUI.depth draw over this one.
GUI.depth = 1500;

Matrix4x4 oldMatrix = GUI.matrix;
// An identity matrix keeps the full-screen rects from being scaled by a GUI matrix set elsewhere;
// the old matrix is restored at the end.
GUI.matrix = Matrix4x4.identity;

float w = Screen.width;
float h = Screen.height;
Rect screenRect = new Rect(0f, 0f, w, h);

Color oldColor = GUI.color;
GUI.color = Color.white;
// Alpha blending is off, so the buffer's alpha is ignored and the frame covers the screen.
GUI.DrawTexture(screenRect, _lowResBuffer, ScaleMode.StretchToFill, false);

if (_blackCrushTex != null && blackCrush > 0.001f)
{
GUI.color = Color.white;
GUI.DrawTexture(screenRect, _blackCrushTex, ScaleMode.StretchToFill, true);
}

if (_bayerMatrixTex != null && ditherIntensity > 0.001f)
{
GUI.color = Color.white;
// Coordinates above 1 tile the Repeat-wrapped 4×4 texture. On a 1920-wide screen at scale 1, it
// repeats 480 times, one texel per pixel; at scale 2, it repeats 240 times, with each cell 2
// pixels wide.
float uvX = (w / 4f) / Mathf.Max(1, ditherPixelScale);
float uvY = (h / 4f) / Mathf.Max(1, ditherPixelScale);
GUI.DrawTextureWithTexCoords(screenRect, _bayerMatrixTex, new Rect(0f, 0f, uvX, uvY));
}

if (_phosphorGridTex != null && phosphorGrid > 0.01f)
{
GUI.color = Color.white;
// Tiles the 2×2 texture w/2 times across, so each texel covers one screen pixel.
float uvPhosphX = w * 0.5f;
float uvPhosphY = h * 0.5f;
GUI.DrawTextureWithTexCoords(screenRect, _phosphorGridTex, new Rect(0f, 0f, uvPhosphX, uvPhosphY));
}

if (_lensVignetteTex != null && vignetteDepth > 0.01f)
{
GUI.color = Color.white;
GUI.DrawTexture(screenRect, _lensVignetteTex, ScaleMode.StretchToFill, true);
}

DrawTerminalBezel(w, h);

GUI.color = oldColor;
GUI.matrix = oldMatrix;
}

private void DrawTerminalBezel(float w, float h)
{
// Draws a dark frame bw pixels thick by tinting Unity's white texture along the four edges.
Color bezelDark = new Color(0.02f, 0.04f, 0.02f, 0.95f);
float bw = 2f;
Color prevColor = GUI.color;
GUI.color = bezelDark;
GUI.DrawTexture(new Rect(0f, 0f, w, bw), Texture2D.whiteTexture);
GUI.DrawTexture(new Rect(0f, h - bw, w, bw), Texture2D.whiteTexture);
GUI.DrawTexture(new Rect(0f, 0f, bw, h), Texture2D.whiteTexture);
GUI.DrawTexture(new Rect(w - bw, 0f, bw, h), Texture2D.whiteTexture);
GUI.color = prevColor;
}
}
