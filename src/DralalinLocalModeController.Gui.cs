/*
 * Draws the immediate-mode GUI screens of a local match: the setup options, the shop with one
 * inventory panel per participant, the per-round result table, and the final results with the
 * winners shown in a large layout. It also draws full-screen overlays: an opaque black backdrop,
 * or during battle a start overlay that is black and then fades out as white. A 1x1 white texture
 * and a family of GUIStyles are built lazily on first use and shared by all the drawing methods.
 * Each method draws solid shapes by tinting that texture through GUI.color and then sets the color
 * back to white. Layout uses fixed reference coordinates, which BeginScaledGui maps onto the real
 * screen through GUI.matrix. The overlay methods size themselves from the raw Screen dimensions,
 * so they fill the screen only while GUI.matrix is still the identity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using System.Linq;
using UnityEngine.InputSystem;
using UnityCamera = UnityEngine.Camera;

public sealed partial class DralalinLocalModeController : MonoBehaviour
{
    /// <summary>
    /// Uses whiteTexture as the single "already built" flag, so every style is assumed to exist
    /// once the texture does. GUI.skin can only be read from OnGUI, so this has to be called from
    /// there.
    /// </summary>
    private void EnsureGuiAssets()
    {
        if (whiteTexture != null)
        {
            return;
        }

        // A single white pixel lets any solid-colored rectangle be drawn by setting GUI.color
        // before GUI.DrawTexture.
        whiteTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        whiteTexture.SetPixel(0, 0, Color.white);
        whiteTexture.Apply();

        titleStyle = new GUIStyle(GUI.skin.label);
        titleStyle.fontSize = 30;
        titleStyle.alignment = TextAnchor.UpperCenter;
        titleStyle.normal.textColor = new Color(0.92f, 0.98f, 0.65f, 1f);
        // Locking the state colors keeps labels from changing color on hover, press or focus.
        LockGuiTextStateColors(titleStyle);
        ApplyGuiFont(titleStyle);

        subtitleStyle = new GUIStyle(GUI.skin.label);
        subtitleStyle.fontSize = 18;
        subtitleStyle.alignment = TextAnchor.UpperCenter;
        subtitleStyle.normal.textColor = Color.white;
        LockGuiTextStateColors(subtitleStyle);
        ApplyGuiFont(subtitleStyle);

        menutitleStyle = new GUIStyle(GUI.skin.label);
        menutitleStyle.fontSize = 18;
        menutitleStyle.alignment = TextAnchor.UpperLeft;
        menutitleStyle.normal.textColor = Color.white;
        LockGuiTextStateColors(menutitleStyle);
        ApplyGuiFont(menutitleStyle);

        bodyStyle = new GUIStyle(GUI.skin.label);
        bodyStyle.fontSize = 16;
        bodyStyle.normal.textColor = new Color(0.94f, 0.97f, 0.78f, 1f);
        LockGuiTextStateColors(bodyStyle);
        ApplyGuiFont(bodyStyle);

        // Derived styles copy their base, including its font and locked state colors, so each base
        // must be fully built first. Styles that change their text color lock the colors again so
        // the new color reaches every state.
        selectedStyle = new GUIStyle(bodyStyle);
        selectedStyle.normal.textColor = new Color(1f, 0.88f, 0.24f, 1f);
        LockGuiTextStateColors(selectedStyle);

        // No re-lock is needed here because the text color is inherited unchanged from
        // selectedStyle.
        rankBadgeStyle = new GUIStyle(selectedStyle);
        rankBadgeStyle.alignment = TextAnchor.MiddleCenter;
        rankBadgeStyle.fontSize = 18;

        dimStyle = new GUIStyle(bodyStyle);
        dimStyle.normal.textColor = new Color(0.52f, 0.65f, 0.5f, 1f);
        LockGuiTextStateColors(dimStyle);

        monoStyle = new GUIStyle(bodyStyle);
        monoStyle.alignment = TextAnchor.MiddleLeft;

        smallBodyStyle = new GUIStyle(bodyStyle);
        smallBodyStyle.fontSize = 12;

        smallSelectedStyle = new GUIStyle(selectedStyle);
        smallSelectedStyle.fontSize = 12;

        finalTitleStyle = new GUIStyle(titleStyle);
        finalTitleStyle.fontSize = 42;
        finalTitleStyle.alignment = TextAnchor.UpperCenter;

        finalScoreStyle = new GUIStyle(bodyStyle);
        finalScoreStyle.fontSize = 32;
        finalScoreStyle.alignment = TextAnchor.LowerRight;

        finalNameStyle = new GUIStyle(bodyStyle);
        finalNameStyle.fontSize = 20;
        finalNameStyle.alignment = TextAnchor.MiddleLeft;

        finalPromptStyle = new GUIStyle(titleStyle);
        finalPromptStyle.fontSize = 30;
        finalPromptStyle.alignment = TextAnchor.MiddleCenter;

        winnerOrbitStyle = new GUIStyle(selectedStyle);
        winnerOrbitStyle.fontSize = 30;
        winnerOrbitStyle.alignment = TextAnchor.MiddleCenter;
    }

    /// <summary>
    /// Copies the normal text color into the seven other states (hover, active, focused and their
    /// "on" variants), so a label keeps one color whatever the mouse or keyboard focus is doing.
    /// </summary>
    private static void LockGuiTextStateColors(GUIStyle style)
    {
        if (style == null)
        {
            return;
        }

        Color textColor = style.normal.textColor;
        style.hover.textColor = textColor;
        style.active.textColor = textColor;
        style.focused.textColor = textColor;
        style.onNormal.textColor = textColor;
        style.onHover.textColor = textColor;
        style.onActive.textColor = textColor;
        style.onFocused.textColor = textColor;
    }

    /// <summary>
    /// Leaves the skin's default font in place when no font can be resolved.
    /// </summary>
    private void ApplyGuiFont(GUIStyle style)
    {
        if (style == null)
        {
            return;
        }

        Font font = ResolveGuiFont();
        if (font != null)
        {
            style.font = font;
        }
    }

    /// <summary>
    /// An explicitly assigned guiFont always wins. Otherwise the font is loaded from Resources once
    /// and cached in resolvedGuiFont. If that load returns null, the cache stays null and the load
    /// is tried again on the next call. An empty path yields null.
    /// </summary>
    private Font ResolveGuiFont()
    {
        if (guiFont != null)
        {
            return guiFont;
        }

        if (resolvedGuiFont == null && !string.IsNullOrEmpty(guiFontResourcePath))
        {
            resolvedGuiFont = Resources.Load<Font>(guiFontResourcePath);
        }

        return resolvedGuiFont;
    }

    /// <summary>
    /// In the Battle phase only the start overlay is drawn, and only while it is active. Every
    /// other phase gets an opaque black backdrop over the whole screen.
    /// </summary>
    private void DrawOverlayBackground()
    {
        if (phase == Phase.Battle)
        {
            DrawGameStartOverlay();
            return;
        }

        GUI.color = Color.black;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), whiteTexture);
        GUI.color = Color.white;
    }

    /// <summary>
    /// Before whiteout the overlay is fully opaque black. During whiteout it is white, and its
    /// alpha falls linearly from 1 to 0 over GameStartWhiteFadeDuration. With a duration of 0.5 and
    /// a timer of 0.25, progress is 0.5 and alpha is 0.5. Math.Max keeps the divisor at least 0.01,
    /// so a zero duration does not divide by zero.
    /// </summary>
    private void DrawGameStartOverlay()
    {
        if (!gameStartOverlayActive)
        {
            return;
        }

        float alpha;
        Color textureColor;
        if (!gameStartWhiteoutActive)
        {
            alpha = 1f;
            textureColor = Color.black;
        }
        else
        {
            float whiteFadeProgress = Mathf.Clamp01(gameStartOverlayTimer / Mathf.Max(0.01f, GameStartWhiteFadeDuration));
            alpha = 1f - whiteFadeProgress;
            textureColor = Color.white;
        }

        // The caller's color and depth are saved and restored so this overlay does not change how
        // later GUI calls are drawn.
        Color previousColor = GUI.color;
        int previousDepth = GUI.depth;
        // A very low depth puts this script's GUI above other GUI-drawing behaviours that use
        // higher depth values.
        GUI.depth = -10000;
        GUI.color = new Color(textureColor.r, textureColor.g, textureColor.b, alpha);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), whiteTexture);
        GUI.color = previousColor;
        GUI.depth = previousDepth;
    }

    /// <summary>
    /// Scales uniformly by the smaller of the width and height ratios, so the reference area fits
    /// entirely, and centers it with letterbox margins. For a 1280x720 reference on a 1920x1200
    /// screen, the scale is min(1.5, 1.667) = 1.5, offsetX is 0, and offsetY is (1200 - 1080) / 2 =
    /// 60.
    /// </summary>
    private void BeginScaledGui()
    {
        float scale = Mathf.Min(Screen.width / GuiReferenceWidth, Screen.height / GuiReferenceHeight);
        float offsetX = (Screen.width - GuiReferenceWidth * scale) * 0.5f;
        float offsetY = (Screen.height - GuiReferenceHeight * scale) * 0.5f;
        GUI.matrix = Matrix4x4.TRS(new Vector3(offsetX, offsetY, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
    }

    /// <summary>
    /// Each selectable row is highlighted when setupIndex equals its fixed index, 0 through 13. The
    /// rows sit 30 units apart from y = 140, and the hidden-item list is pushed down to leave room
    /// for its heading.
    /// </summary>
    private void DrawSetupScreen()
    {
        const float rowX = 250f;
        GUI.Label(new Rect(0f, 32f, GuiReferenceWidth, 40f), "DRALALIN LOCAL MATCH", titleStyle);
        GUI.Label(new Rect(0f, 86f, GuiReferenceWidth, 24f), "Choose match options and start.", subtitleStyle);
        DrawSelectionLine(new Rect(rowX, 140f, 360f, 28f), "ROUNDS", totalRounds.ToString(), setupIndex == 0);
        DrawSelectionLine(new Rect(rowX, 170f, 360f, 28f), "DUMMIES", localDummyCount.ToString(), setupIndex == 1);
        DrawSelectionLine(new Rect(rowX, 200f, 360f, 28f), "SUPPLY PLANE 100%", OnOffText(forceSupplyPlaneEveryRound), setupIndex == 2);
        DrawSelectionLine(new Rect(rowX, 230f, 360f, 28f), "FORCE UFO 100%", OnOffText(forceUfoEveryRound), setupIndex == 3);
        DrawSelectionLine(new Rect(rowX, 260f, 420f, 28f), "BURIED HIDDEN ITEMS 100%", OnOffText(forceBuriedHiddenItemsEveryRound), setupIndex == 4);
        // This heading is not selectable and has no setupIndex.
        GUI.Label(new Rect(rowX, 300f, 360f, 22f), "HIDDEN ITEMS", menutitleStyle);
        DrawSelectionLine(new Rect(rowX, 330f, 420f, 28f), "NUKE MISSILE", OnOffText(enableHiddenNukeMissile), setupIndex == 5);
        DrawSelectionLine(new Rect(rowX, 360f, 420f, 28f), "HIDE NUKE", OnOffText(enableHiddenHideNuke), setupIndex == 6);
        DrawSelectionLine(new Rect(rowX, 390f, 420f, 28f), "LASER", OnOffText(enableHiddenLaser), setupIndex == 7);
        DrawSelectionLine(new Rect(rowX, 420f, 420f, 28f), "DEATH DRONE", OnOffText(enableHiddenDeathDrone), setupIndex == 8);
        DrawSelectionLine(new Rect(rowX, 450f, 420f, 28f), "JAMMING DRONE", OnOffText(enableHiddenJammerDrone), setupIndex == 9);
        DrawSelectionLine(new Rect(rowX, 480f, 420f, 28f), "WHITE HOLE", OnOffText(enableHiddenWhiteHole), setupIndex == 10);
        DrawSelectionLine(new Rect(rowX, 510f, 420f, 28f), "BLACK HOLE", OnOffText(enableHiddenBlackHole), setupIndex == 11);
        DrawSelectionLine(new Rect(rowX, 540f, 420f, 28f), "CARDBOARD ARMOR", OnOffText(enableHiddenCardboardArmor), setupIndex == 12);
        DrawSelectionLine(new Rect(rowX, 570f, 420f, 28f), "TIME BOMB MY SELF", OnOffText(enableHiddenTimeBombMySelf), setupIndex == 13);
        GUI.Label(new Rect(0f, 650f, GuiReferenceWidth, 24f), "UP / DOWN : SELECT  LEFT / RIGHT / LEFT SHIFT : CHANGE  ENTER : START  HOLD ESC : RETURN TO TITLE", subtitleStyle);
    }

    private static string OnOffText(bool value)
    {
        return value ? "ON" : "OFF";
    }

    private void DrawShopScreen()
    {
        GUI.Label(new Rect(0f, 24f, GuiReferenceWidth, 40f), "SHOP PHASE", titleStyle);
        // Mathf.Min caps the displayed round at totalRounds, so the value shown here is
        // currentRound + 1. With totalRounds 5, a currentRound of 4 or of 5 both show "ROUND 5 /
        // 5".
        int displayedRound = Mathf.Min(currentRound + 1, totalRounds);
        GUI.Label(new Rect(0f, 70f, GuiReferenceWidth, 24f), $"ROUND {displayedRound} / {totalRounds}", subtitleStyle);
        // Remaining time is rounded up and never shown below zero. With a 30-second limit and
        // phaseTimer 12.3, the label shows 18.
        int shopSecondsRemaining = Mathf.Max(0, Mathf.CeilToInt(ShopTimeLimitSeconds - phaseTimer));
        GUI.Label(new Rect(1020f, 70f, 212f, 24f), $"TIME {shopSecondsRemaining}", subtitleStyle);
        // Only the local player's money is shown in this header. Every player's money also appears
        // on that player's panel.
        GUI.Label(new Rect(48f, 112f, 320f, 22f), $"MONEY {localPlayer.Money}", bodyStyle);
        DrawShopParticipantSummaries();
        // The index passed here sets both the row's y position and which row shopIndex highlights,
        // so the indices 0 to 13 must stay in this order.
        DrawShopLine(0, "MACHINE GUN", 25, string.Empty);
        DrawShopLine(1, "MISSLES", 50, string.Empty);
        DrawShopLine(2, "JUMP JETS", 50, string.Empty);
        DrawShopLine(3, "SHIELD", 100, string.Empty);
        DrawShopLine(4, "ROLLING MINES", 100, string.Empty);
        DrawShopLine(5, "NUKE", 50, string.Empty);
        DrawShopLine(6, "MIRV", 50, string.Empty);
        DrawShopLine(7, "AIR STRIKE", AirStrikeCost, string.Empty);
        DrawShopLine(8, "DEATH'S HEAD", DeathsHeadCost, string.Empty);
        DrawShopLine(9, "CORBOMITE", 25, string.Empty);
        DrawShopLine(10, "TARGET COMP", TargetCompCost, string.Empty);
        DrawShopLine(11, "HOVER COIL", HoverCoilCost, string.Empty);
        DrawShopLine(12, "GACHA", GachaCost, string.Empty);
        // COMPLETE uses the bool overload, which draws only the label and no price column.
        DrawShopLine(13, "COMPLETE", 0, false);
        DrawShopSpawnPreview();
        // The footer reflects the spawn state. Once the local player has confirmed, it waits for
        // the participant's SpawnConfirmed flag. While spawn selection is unlocked, it reports
        // whether the current spawn slot is free. Otherwise it shows the shop controls.
        string footer;
        if (localSpawnConfirmed)
        {
            footer = localPlayer.SpawnConfirmed ? "SPAWN CONFIRMED   WAITING FOR PLAYERS" : "CONFIRMING SPAWN...";
        }
        else if (spawnSelectionUnlocked)
        {
            footer = IsSpawnSlotAvailableFor(localPlayer, spawnIndex) ? "LEFT / RIGHT : SPAWN   ENTER : CONFIRM" : "LEFT / RIGHT : SPAWN   SLOT TAKEN";
        }
        else
        {
            footer = "UP / DOWN : SHOP   ENTER : BUY / COMPLETE";
        }
        GUI.Label(new Rect(0f, 686f, GuiReferenceWidth, 24f), footer, subtitleStyle);
    }

    /// <summary>
    /// Spawn selection shares the shop screen. The spawn-related footer and DrawShopSpawnPreview
    /// carry the difference.
    /// </summary>
    private void DrawSpawnSelectScreen()
    {
        DrawShopScreen();
    }

    private void DrawResultScreen(bool final)
    {
        if (final)
        {
            DrawFinalResultScreen();
            return;
        }

        // Unlike the shop screen, this shows currentRound as the round number directly. Once it
        // reaches totalRounds, the title switches to "FINAL ROUNDS".
        string title = currentRound >= totalRounds ? "FINAL ROUNDS" : $"ROUND {currentRound} RESULT";
        GUI.Label(new Rect(0f, 18f, GuiReferenceWidth, 40f), title, titleStyle);
        DrawResultTable(final);
    }

    private void DrawFinalResultScreen()
    {
        // Participants are ordered by TotalScore, highest first, and ties are broken by
        // DisplayName in ascending order. With no participants the method returns before drawing
        // anything, including the title.
        List<ParticipantState> ranking = participants
            .OrderByDescending(participant => participant.TotalScore)
            .ThenBy(participant => participant.DisplayName)
            .ToList();
        if (ranking.Count == 0)
        {
            return;
        }

        GUI.Label(new Rect(0f, 20f, GuiReferenceWidth, 54f), "FINAL RESULTS", finalTitleStyle);
        // Local copies of the final styles are made on every call, so the shared styles keep their
        // own sizes.
        GUIStyle finalListScoreStyle = new GUIStyle(finalScoreStyle)
        {
            fontSize = 24,
            alignment = TextAnchor.MiddleRight
        };
        GUIStyle finalListNameStyle = new GUIStyle(finalNameStyle)
        {
            fontSize = 16
        };
        GUI.Label(new Rect(238f, 80f, 130f, 28f), "SCORE", finalListScoreStyle);
        float listY = 118f;
        float listRowStep = 58f;
        for (int i = 0; i < ranking.Count; i++)
        {
            ParticipantState participant = ranking[i];
            // Each ranking row is 58 units tall, so the fifth entry (i = 4) starts at y = 118 +
            // 232 = 350.
            float y = listY + listRowStep * i;
            Rect tankRect = new Rect(56f, y, 88f, 40f);
            DrawTrapezoid(tankRect, GetParticipantColor(participant));
            GUI.Label(new Rect(166f, y + 6f, 126f, 22f), participant.DisplayName, finalListNameStyle);
            GUI.Label(new Rect(238f, y + 2f, 130f, 30f), participant.TotalScore.ToString(), finalListScoreStyle);
        }

        // Every participant tied with the top score counts as a winner, not only the first row.
        int winningScore = ranking[0].TotalScore;
        List<ParticipantState> tankWinners = ranking.Where(participant => participant.TotalScore == winningScore).ToList();
        DrawFinalWinners(tankWinners);
        GUI.Label(new Rect(0f, 644f, GuiReferenceWidth, 42f), "PRESS START TO RETURN TO TITLE", finalPromptStyle);
    }

    /// <summary>
    /// Up to four winners go in one column. Five or more use two columns, which are filled column
    /// by column (column = i / rows). With 5 winners there are 2 columns and 3 rows, rowStep is 150
    /// and firstRowY is 340 - 150 = 190. Winner 3 then lands in column 1, row 0, centered at (1000,
    /// 190). Tank size and orbit radius shrink as the layout gets denser.
    /// </summary>
    private void DrawFinalWinners(List<ParticipantState> winners)
    {
        if (winners == null || winners.Count == 0)
        {
            return;
        }

        int columns = winners.Count <= 4 ? 1 : 2;
        int rows = Mathf.CeilToInt(winners.Count / (float)columns);
        float centerX = columns == 1 ? 860f : 740f;
        float columnStep = 260f;
        float centerY = 340f;
        float rowStep = rows >= 4 ? 125f : rows == 3 ? 150f : 170f;
        float tankWidth = winners.Count == 1 ? 236f : columns == 1 ? 168f : 112f;
        float tankHeight = winners.Count == 1 ? 116f : columns == 1 ? 82f : 56f;
        float orbitRadius = winners.Count == 1 ? 172f : columns == 1 ? 116f : 54f;
        // Subtracting half the total row span centers the block of rows on centerY.
        float firstRowY = centerY - rowStep * (rows - 1) * 0.5f;
        GUIStyle rankStyle = new GUIStyle(finalPromptStyle)
        {
            fontSize = columns == 1 ? 30 : 22
        };

        for (int i = 0; i < winners.Count; i++)
        {
            ParticipantState participant = winners[i];
            int column = i / rows;
            int row = i % rows;
            Vector2 center = new Vector2(centerX + columnStep * column, firstRowY + rowStep * row);
            // The two-column layout builds a compact orbit style on every call, while the
            // one-column layout reuses the cached winnerOrbitStyle.
            DrawWinnerOrbit(center, orbitRadius, columns == 1 ? winnerOrbitStyle : BuildCompactWinnerOrbitStyle());
            Rect tankRect = new Rect(center.x - tankWidth * 0.5f, center.y - tankHeight * 0.5f, tankWidth, tankHeight);
            DrawResultTank(tankRect, GetParticipantColor(participant));
            // The name label is 260 units wide, centered under the tank with a 16-unit gap.
            Rect labelRect = new Rect(center.x - 130f, center.y + tankHeight * 0.5f + 16f, 260f, 36f);
            GUI.Label(labelRect, participant.DisplayName, rankStyle);
        }
    }

    /// <summary>
    /// Uses the same ordering as the final screen. Each participant gets a 64-unit band: the tank,
    /// name, survival flag and numbers on the first line, and the kill icons 24 units below. The
    /// headers sit 26 units above the first row.
    /// </summary>
    private void DrawResultTable(bool final)
    {
        List<ParticipantState> ranking = participants
            .OrderByDescending(participant => participant.TotalScore)
            .ThenBy(participant => participant.DisplayName)
            .ToList();
        float x = 86f;
        float y = 120f;
        GUI.Label(new Rect(x + 560f, y - 26f, 200f, 20f), "HIT", bodyStyle);
        GUI.Label(new Rect(x + 660f, y - 26f, 120f, 20f), "SCORE", bodyStyle);
        GUI.Label(new Rect(x + 780f, y - 26f, 120f, 20f), "TOTAL", bodyStyle);
        GUI.Label(new Rect(x + 900f, y - 26f, 180f, 20f), "GET MONEY", bodyStyle);
        for (int i = 0; i < ranking.Count; i++)
        {
            ParticipantState participant = ranking[i];
            float rowY = y + i * 64f;
            Rect tankRect = new Rect(x, rowY, 48f, 30f);
            DrawTrapezoid(tankRect, GetParticipantColor(participant));
            // The conditional operator binds looser than the &&, so on the final table every
            // participant tied with the top score gets the "1" badge. On other tables only the
            // first row does.
            if (final && ranking.Count > 0 ? participant.TotalScore == ranking[0].TotalScore : i == 0)
            {
                GUI.Label(tankRect, "1", rankBadgeStyle);
            }
            GUI.Label(new Rect(x + 58f, rowY - 2f, 160f, 24f), participant.DisplayName, bodyStyle);
            // The flag is drawn only for participants who survived the round.
            if (participant.SurvivedRound)
            {
                DrawFlag(new Rect(x + 164f, rowY - 4f, 24f, 28f), GetParticipantColor(participant));
            }
            string resultScoreText = final ? participant.RoundScore.ToString() : participant.RoundScore.ToString();
            GUI.Label(new Rect(x + 560f, rowY - 2f, 200f, 24f), participant.RoundNormalProjectileDirectHits.ToString(), bodyStyle);
            GUI.Label(new Rect(x + 660f, rowY - 2f, 120f, 24f), resultScoreText, bodyStyle);
            GUI.Label(new Rect(x + 780f, rowY - 2f, 120f, 24f), participant.TotalScore.ToString(), bodyStyle);
            GUI.Label(new Rect(x + 900f, rowY - 2f, 180f, 24f), participant.RoundMoneyEarned.ToString(), bodyStyle);
            // Kill icons use a 480-wide strip under the name, left of the numeric columns that
            // start at x + 560.
            DrawKillIcons(participant, new Rect(x + 58f, rowY + 24f, 480f, 24f));
        }
    }

    /// <summary>
    /// The label and value share one style, so the whole row highlights together. The value column
    /// starts 330 units right of rect.x, and of the rect only its position and height are used.
    /// </summary>
    private void DrawSelectionLine(Rect rect, string label, string value, bool selected)
    {
        GUI.Label(new Rect(rect.x, rect.y, 300f, rect.height), label, selected ? selectedStyle : bodyStyle);
        GUI.Label(new Rect(rect.x + 330f, rect.y, 160f, rect.height), value, selected ? selectedStyle : bodyStyle);
    }

    /// <summary>
    /// Rows start at y = 170 and are 38 units apart, so index 3 is at y = 284. The price column
    /// shows the cost, followed by the value when one is given. A cost of 0 shows the value alone.
    /// </summary>
    private void DrawShopLine(int index, string label, int cost, string value)
    {
        float y = 170f + 38f * index;
        GUIStyle style = shopIndex == index ? selectedStyle : bodyStyle;
        GUI.Label(new Rect(48f, y, 230f, 26f), label, style);
        GUI.Label(new Rect(292f, y, 120f, 26f), cost > 0 ? (string.IsNullOrEmpty(value) ? $"{cost}" : $"{cost}  {value}") : value, style);
    }

    /// <summary>
    /// A label-only row at the same vertical spacing as the priced rows, so it stays aligned with
    /// them and highlights the same way.
    /// </summary>
    private void DrawShopLine(int index, string label, int cost, bool unused)
    {
        float y = 170f + 38f * index;
        GUIStyle style = shopIndex == index ? selectedStyle : bodyStyle;
        GUI.Label(new Rect(48f, y, 180f, 26f), label, style);
    }

    /// <summary>
    /// Panels follow participants' list order, not the score ranking, and at most eight are shown.
    /// Panels start at x = 390 and are 106 apart, so the eighth panel begins at 1132 and ends at
    /// 1232.
    /// </summary>
    private void DrawShopParticipantSummaries()
    {
        if (participants.Count == 0)
        {
            return;
        }

        int panelCount = Mathf.Min(participants.Count, 8);
        float startX = 390f;
        float y = 112f;
        for (int i = 0; i < panelCount; i++)
        {
            Rect rect = new Rect(startX + i * 106f, y, 100f, 258f);
            DrawShopParticipantPanel(rect, participants[i]);
        }
    }

    /// <summary>
    /// BeginGroup makes every rectangle below relative to the panel's corner. The background is
    /// drawn twice: a dark full-size layer, then an inset fill 4 units in that is brighter for the
    /// local player, which leaves a border.
    /// </summary>
    private void DrawShopParticipantPanel(Rect rect, ParticipantState participant)
    {
        if (participant == null)
        {
            return;
        }

        GUI.BeginGroup(rect);
        GUI.color = new Color(0.05f, 0.16f, 0.08f, 0.95f);
        GUI.DrawTexture(new Rect(0f, 0f, rect.width, rect.height), whiteTexture);
        GUI.color = participant == localPlayer
            ? new Color(0.18f, 0.42f, 0.22f, 0.95f)
            : new Color(0.08f, 0.24f, 0.12f, 0.95f);
        GUI.DrawTexture(new Rect(4f, 4f, rect.width - 8f, rect.height - 8f), whiteTexture);
        // Resetting the tint keeps the labels and later drawing from being colored by the panel
        // fill.
        GUI.color = Color.white;

        DrawTrapezoid(new Rect(8f, 8f, 32f, 20f), GetParticipantColor(participant));
        GUI.Label(new Rect(46f, 8f, rect.width - 50f, 18f), participant.DisplayName, participant == localPlayer ? smallSelectedStyle : smallBodyStyle);
        GUI.Label(new Rect(46f, 24f, rect.width - 50f, 16f), participant.Money.ToString(), smallBodyStyle);

        // Each inventory line advances by meterRowHeight. Energy items draw bars, while count
        // items print the purchase count at x = 76.
        float rowY = 48f;
        float meterRowHeight = 16f;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "MG", smallBodyStyle);
        // Meter sizes come from the participant's live component when it exists. Without a cannon
        // the meter size falls back to 1, and jets and shield fall back to their computed
        // maximums.
        DrawInventoryBars(new Rect(54f, rowY + 1f, 84f, 12f), participant.MachineGunStoredEnergy, participant.Cannon != null ? participant.Cannon.MaxMachineGunEnergy : 1f, new Color(1f, 1f, 1f, 1f));
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "MISSLES", smallBodyStyle);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), participant.MissilePurchaseCount.ToString(), smallBodyStyle);
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "JETS", smallBodyStyle);
        DrawInventoryBars(new Rect(54f, rowY + 1f, 84f, 12f), participant.JumpJetStoredEnergy, participant.Mover != null ? participant.Mover.MaxJetEnergy : GetMaxJumpJetEnergy(), new Color(0.96f, 0.82f, 0.28f, 1f));
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "SHIELD", smallBodyStyle);
        DrawInventoryBars(new Rect(54f, rowY + 1f, 84f, 12f), participant.ShieldStoredEnergy, participant.Shield != null ? participant.Shield.MaxShieldEnergy : GetMaxShieldEnergy(), new Color(0.30f, 0.90f, 1.00f, 1f));
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "R.MINES", smallBodyStyle);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), participant.RollingMinesPurchaseCount.ToString(), smallBodyStyle);
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "NUKE", smallBodyStyle);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), participant.NukePurchaseCount.ToString(), smallBodyStyle);
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "MIRV", smallBodyStyle);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), participant.MarvPurchaseCount.ToString(), smallBodyStyle);
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "A.STRIKE", smallBodyStyle);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), participant.AirStrikePurchaseCount.ToString(), smallBodyStyle);
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "D.HEAD", smallBodyStyle);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), participant.DeathsHeadPurchaseCount.ToString(), smallBodyStyle);
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "C.MITE", smallBodyStyle);
        // An active bailout corbomite adds one to the purchased count shown.
        int corbomiteCount = participant.CorbomitePurchaseCount + (participant.BailoutCorbomiteActive ? 1 : 0);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), corbomiteCount.ToString(), smallBodyStyle);
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "T.C", smallBodyStyle);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), participant.TargetCompPurchaseCount.ToString(), smallBodyStyle);
        rowY += meterRowHeight;
        GUI.Label(new Rect(8f, rowY, 62f, 16f), "HOVER", smallBodyStyle);
        GUI.Label(new Rect(76f, rowY, 70f, 16f), participant.HoverCoilPurchaseCount.ToString(), smallBodyStyle);

        GUI.EndGroup();
    }

    /// <summary>
    /// Draws one 14-unit segment per meter's worth of energy, 24 units apart, with only the last
    /// segment partly filled. For storedEnergy 250 and meterSize 100, three segments fill 1, 1 and
    /// 0.5, giving widths of 14, 14 and 7. Zero or negative energy, or a non-positive meter size,
    /// draws nothing.
    /// </summary>
    private void DrawInventoryBars(Rect rect, float storedEnergy, float meterSize, Color fillColor)
    {
        if (meterSize <= 0f || storedEnergy <= 0f)
        {
            return;
        }

        // Rounding up gives a partly filled meter its own segment, and Max keeps at least one
        // segment.
        int meterCount = Mathf.Max(1, Mathf.CeilToInt(storedEnergy / meterSize));
        for (int i = 0; i < meterCount; i++)
        {
            float x = rect.x + i * 24f;
            float fill = Mathf.Clamp01((storedEnergy - meterSize * i) / meterSize);
            GUI.color = fillColor;
            GUI.DrawTexture(new Rect(x + 2f, rect.y + 2f, 14f * fill, 8f), whiteTexture);
        }
        // The tint is reset only after the loop, so every segment keeps the fill color.
        GUI.color = Color.white;
    }
}
