/*
 * Draws a full-screen immediate-mode loading overlay: a background image or flat fill, a centred
 * terminal panel with fixed status lines, the current stage text with a spinner, and an endlessly
 * bouncing bar. Show makes it opaque at once and UpdateText swaps the stage line. Hide fades alpha
 * to zero over fadeDuration before OnGUI stops drawing. The first instance persists across scenes,
 * and later copies hand it their background texture and then destroy themselves.
 */
using UnityEngine;
using System.Collections;

public class LoadingScreen : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake and kept across scene loads, so callers reach the persistent screen
    /// through it.
    /// </summary>
    public static LoadingScreen Instance;

    [Header("Визуальное Оформление")]
    [Tooltip("PNG картинка для заднего фона загрузочного экрана")]
    public Texture2D loadingBackgroundTexture;

    [Header("Settings")]
    public float fadeDuration = 0.8f;

    /// <summary>
    /// Multiplies the alpha of everything drawn. OnGUI draws nothing while _isShowing is false or
    /// this is zero.
    /// </summary>
    private float _alpha = 0f;
    private bool _isShowing = false;
    private string _currentText = "";

    // Стили
    private GUIStyle _screenBgStyle;
    private GUIStyle _modalOverlayStyle;
    private GUIStyle _militaryBoxStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _statusStyle;
    private GUIStyle _dimLogStyle;
    /// <summary>
    /// Styles are built lazily from inside OnGUI, because GUI.skin can only be read during a GUI
    /// call.
    /// </summary>
    private bool _stylesInitialized = false;

    // Анимация терминала
    private string[] _spinner = new string[] { "[ | ]", "[ / ]", "[ - ]", "[ \\ ]" };

    // Контроль масштабирования 
    private const float REFERENCE_HEIGHT = 1080f;

    // Текстуры полоски загрузки
    private Texture2D _progressBarBgTex;
    private Texture2D _progressBarFillTex;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            if (Instance != this)
            {
                // Копируем текстуру и сбрасываем флаг стилей, чтобы они пересоздались под новый экран
                if (loadingBackgroundTexture != null)
                    Instance.loadingBackgroundTexture = loadingBackgroundTexture;

                Instance._stylesInitialized = false;
            }
            // The whole duplicate GameObject is removed, not just this component.
            Destroy(gameObject);
        }
    }

    public void Show(string stageText)
    {
        _currentText = stageText;
        _alpha = 1f;
        _isShowing = true;
        // Cancels any running fade, which would otherwise hide the screen again after this Show.
        StopAllCoroutines();
    }

    public void UpdateText(string newStageText)
    {
        _currentText = newStageText;
    }

    public void Hide()
    {
        // Calling Hide without a prior Show does nothing.
        if (!_isShowing) return;
        // Coroutines cannot start on an inactive object, so in that case the screen is hidden
        // instantly.
        if (gameObject.activeInHierarchy)
        {
            StopAllCoroutines();
            StartCoroutine(FadeRoutine());
        }
        else
        {
            _alpha = 0f;
            _isShowing = false;
        }
    }

    private IEnumerator FadeRoutine()
    {
        float timer = 0f;
        while (timer < fadeDuration)
        {
            timer += Time.deltaTime;
            // With fadeDuration 0.8, alpha is 0.5 after 0.4 s. If fadeDuration is zero or less,
            // the loop is skipped and the screen hides at once.
            _alpha = 1f - (timer / fadeDuration);
            yield return null;
        }
        _alpha = 0f;
        _isShowing = false;
    }

    private void InitStyles()
    {
        if (!_stylesInitialized)
        {
            Color armyAmber = new Color(1f, 0.78f, 0.2f, 1f);
            Color armyDrabBg = new Color(0.1f, 0.13f, 0.1f, 0.98f);
            Color darkTransparent = new Color(0.04f, 0.05f, 0.04f, 0.92f);
            Color textPop = new Color(0.96f, 0.98f, 0.96f, 1f);
            Color textDim = new Color(0.72f, 0.8f, 0.72f, 1f);

            // Copies of the skin's box style keep its padding and border, and only swap the
            // background.
            _screenBgStyle = new GUIStyle(GUI.skin.box);
            _screenBgStyle.normal.background = MakeTex(2, 2, new Color(0.06f, 0.07f, 0.06f, 1f));

            _modalOverlayStyle = new GUIStyle(GUI.skin.box);
            _modalOverlayStyle.normal.background = MakeTex(2, 2, darkTransparent);

            _militaryBoxStyle = new GUIStyle(GUI.skin.box);
            _militaryBoxStyle.normal.background = MakeTex(2, 2, armyDrabBg);

            _titleStyle = new GUIStyle(GUI.skin.label);
            _titleStyle.fontSize = 32;
            _titleStyle.fontStyle = FontStyle.Bold;
            _titleStyle.alignment = TextAnchor.MiddleLeft;
            _titleStyle.normal.textColor = armyAmber;

            _dimLogStyle = new GUIStyle(GUI.skin.label);
            _dimLogStyle.fontSize = 17;
            _dimLogStyle.fontStyle = FontStyle.Bold;
            _dimLogStyle.alignment = TextAnchor.MiddleLeft;
            _dimLogStyle.normal.textColor = textDim;

            _statusStyle = new GUIStyle(GUI.skin.label);
            _statusStyle.fontSize = 24;
            _statusStyle.fontStyle = FontStyle.Bold;
            _statusStyle.alignment = TextAnchor.MiddleLeft;
            _statusStyle.normal.textColor = textPop;

            // Текстуры полоски
            _progressBarBgTex = MakeTex(2, 2, new Color(0.18f, 0.24f, 0.18f, 1f));
            _progressBarFillTex = MakeTex(2, 2, new Color(1f, 0.78f, 0.2f, 1f));

            _stylesInitialized = true;
        }
    }

    /// <summary>
    /// Fills a small texture with one solid colour, for use as a style background or a bar fill.
    /// Each call allocates a new texture.
    /// </summary>
    private Texture2D MakeTex(int width, int height, Color col)
    {
        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; i++) pix[i] = col;
        Texture2D result = new Texture2D(width, height);
        result.SetPixels(pix);
        result.Apply();
        return result;
    }

    private void OnGUI()
    {
        if (!_isShowing || _alpha <= 0f) return;

        InitStyles();

        // Максимальный depth поверх камеры и инвентаря
        GUI.depth = -2000;

        Color oldColor = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, _alpha);

        // Кэшируем и применяем матрицу масштабирования
        Matrix4x4 oldMatrix = GUI.matrix;
        // Everything is laid out on a 1080-unit-tall canvas. On a 2560×1440 screen the scale is
        // 1.333 and the adjusted width is 1920.
        float guiScale = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(guiScale, guiScale, 1f));

        // Расчет полностраничных размеров под новую матрицу
        float adjustedScreenWidth = Screen.width / guiScale;
        float adjustedScreenHeight = REFERENCE_HEIGHT;

        // 1. Отрисовка экрана-заставки
        if (loadingBackgroundTexture != null)
        {
            GUI.DrawTexture(new Rect(0, 0, adjustedScreenWidth, adjustedScreenHeight), loadingBackgroundTexture, ScaleMode.StretchToFill);
            GUI.Box(new Rect(0, 0, adjustedScreenWidth, adjustedScreenHeight), "", _modalOverlayStyle);
        }
        else
        {
            GUI.Box(new Rect(0, 0, adjustedScreenWidth, adjustedScreenHeight), "", _screenBgStyle);
        }

        // 2. Центрированная панель военного терминала
        float boxW = 850f;
        float boxH = 380f;
        // Centres the panel: for a 1920-wide canvas, boxX = (1920 − 850) / 2 = 535 and boxY = 350.
        float boxX = (adjustedScreenWidth - boxW) / 2f;
        float boxY = (adjustedScreenHeight - boxH) / 2f;

        GUI.Box(new Rect(boxX, boxY, boxW, boxH), "", _militaryBoxStyle);

        // Insets the layout area 40 units horizontally and 35 vertically on each side, giving 770
        // × 310.
        GUILayout.BeginArea(new Rect(boxX + 40f, boxY + 35f, boxW - 80f, boxH - 70f));

        GUILayout.Label("ZALROTRA MILITARY SYSTEMS // DEPLOYMENT PROTOCOL", _titleStyle);
        GUILayout.Label("-----------------------------------------------------------------------------------------", _dimLogStyle);

        GUILayout.Space(15f);

        // Системные стадии
        int spinnerTick = (int)(Time.time * 10f) % _spinner.Length;
        string spinnerText = _spinner[spinnerTick];

        GUILayout.Label("> INITIALIZING HIGHWAY SECTOR MATRIX... [ OK ]", _dimLogStyle);
        GUILayout.Label("> ALLOCATING COMBAT ENTITIES POOL... [ OK ]", _dimLogStyle);
        GUILayout.Label("> SYNCHRONIZING NETWORK PARAMETERS... [ OK ]", _dimLogStyle);

        GUILayout.Space(25f);

        // Текст текущего этапа с анимацией спиннера
        GUILayout.Label($"{_currentText} <color=#FFD700>{spinnerText}</color>", _statusStyle);

        GUILayout.Space(20f);

        // Кастомные отрисованные полоски
        float pBarWidth = boxW - 80f;
        // Reserves a 14-unit-high slot in the layout flow, so the bar sits below the status label.
        Rect progressBarRect = GUILayoutUtility.GetRect(pBarWidth, 14f);

        // Фон полоски
        GUI.DrawTexture(progressBarRect, _progressBarBgTex);

        // Пинг-понг заполнение полоски
        float pingPongRatio = Mathf.PingPong(Time.time * 0.8f, 1f);
        GUI.DrawTexture(new Rect(progressBarRect.x, progressBarRect.y, pBarWidth * pingPongRatio, progressBarRect.height), _progressBarFillTex);

        GUILayout.EndArea();

        // Восстановление состояния пайплайна
        GUI.color = oldColor;
        GUI.matrix = oldMatrix;
    }
}
