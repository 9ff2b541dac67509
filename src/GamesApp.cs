/*
 * Runs two pixel games, a snake-style worm and a side-scrolling runner, on one shared PixelCanvas
 * whose colour array is redrawn and uploaded to a texture every frame. Build creates a menu page
 * and a game page. StartGame sizes a canvas for the chosen game, shows its control pad and leaves
 * state at Ready until a screen tap, Space or a pad press calls Begin. Tick is the per-frame
 * driver: it reads the keyboard, advances the active game with a capped unscaled delta, then calls
 * Draw. GameOver submits the score to GameScores and marks the menu stale so the high-score cards
 * are rebuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace CompanyPhone
{
    internal sealed class GamesApp : PhoneApp
    {
        internal override string Key => "games";
        internal const string WormSong = "BoomboxMusic3";
        internal const string RunnerSong = "BoomboxMusic5Zedfox";

        internal int ActiveGame => game;

        /// <summary>
        /// Ready shows the start overlay, Playing advances the game on each Tick, and Over freezes
        /// the board tinted red until Begin starts a fresh round.
        /// </summary>
        private enum State { Ready, Playing, Over }
        private enum Pixel { Empty, Head, Body, Food }

        // —— UI ——
        private RectTransform menuPage, gamePage, menuContent;
        private Text gameTitle, scoreText;
        private RawImage screen;
        private RectTransform screenRt;
        private Text overlay;
        private RectTransform wormPad, runnerPad;

        private State state = State.Ready;
        private PixelCanvas canvas;
        private int score;
        private bool newBest;
        /// <summary>
        /// Unscaled time of the last GameOver, which Begin uses to ignore restarts within 0.6 s.
        /// </summary>
        private float overAt;

        // —— Worm data ——
        private const int WormCols = 15, WormRows = 20, Cell = 6;
        /// <summary>
        /// Cells run from the head at index 0 to the tail. Y grows downward, matching canvas
        /// coordinates where y 0 is the top row.
        /// </summary>
        private readonly List<Vector2Int> worm = new List<Vector2Int>();
        /// <summary>
        /// Holds up to two pending directions, so quick presses between steps are applied on
        /// successive steps rather than lost.
        /// </summary>
        private readonly Queue<Vector2Int> turns = new Queue<Vector2Int>();
        private Vector2Int dir;
        private Vector2Int food;
        private int foodColor;
        /// <summary>
        /// stepTimer counts down to the next move, and stepTime is the current interval, which
        /// shrinks as food is eaten.
        /// </summary>
        private float stepTimer, stepTime;

        // —— Runner data ——
        private const int RunW = 120, RunH = 80;
        private const int Ground = 66;
        /// <summary>
        /// Each obstacle keeps its left x in canvas pixels, which moves left every tick. The flag
        /// marks a hanging bar that must be ducked rather than a floor obstacle that must be
        /// jumped.
        /// </summary>
        private readonly List<(float x, bool overhead)> obstacles = new List<(float, bool)>();
        /// <summary>
        /// runY is the height above the ground in pixels, with up positive, unlike canvas y. runVel
        /// is its vertical speed, spawnIn is the seconds until the next obstacle, and runTime is
        /// the seconds into the round.
        /// </summary>
        private float runY, runVel, runSpeed, runDist, spawnIn, runTime;
        private bool ducking;
        /// <summary>
        /// Unscaled time until which ducking stays on. The on-screen duck button sets it to
        /// float.MaxValue while held.
        /// </summary>
        private float duckHoldUntil;

        private static readonly System.Random rng = new System.Random();
        /// <summary>
        /// The food colour is picked from these by foodColor, an index from 0 to 3.
        /// </summary>
        private static readonly Color32[] scrapColors =
        {
            new Color32(255, 205, 64, 255),
            new Color32(230, 90, 70, 255),
            new Color32(120, 200, 255, 255),
            new Color32(200, 140, 255, 255),
        };

        /// <summary>
        /// Hash of the scores last drawn into the menu. int.MinValue marks it stale, so the first
        /// BuildMenu always draws.
        /// </summary>
        private int menuSignature = int.MinValue;

        #region —— UI

        private int game = -1;                       // -1=menu, 0=worm, 1=runner

        /// <summary>
        /// Creates both pages once. The game screen is itself a button, so a tap can start a round
        /// or jump, and the pixel image and overlay text are its children. The game page starts
        /// hidden.
        /// </summary>
        protected override void Build()
        {
            menuPage = UIK.Node(Root, "Menu");
            UIK.Fill(menuPage);
            UIK.Scroll(UIK.Header(menuPage, Title, out _), out menuContent);
            gamePage = UIK.Node(Root, "Game");
            UIK.Fill(gamePage);
            UIK.Fill(UIK.Box(gamePage, "Bg", PhoneAssets.Hex("0b0e12")).rectTransform);

            var head = UIK.Header(gamePage, "", out gameTitle);

            scoreText = UIK.Label(gamePage, "", 20, UIK.Warn, TextAnchor.MiddleRight, FontStyle.Bold);
            UIK.Row(scoreText.rectTransform, 0, 54, 150, 18);

            var btn = UIK.Btn(head, "Screen", Color.black, 0, OnScreenTapped, false);
            screenRt = btn.transform as RectTransform;
            screen = UIK.Raw(btn.transform, "Pixels");
            UIK.Fill(screen.rectTransform);
            overlay = UIK.Label(btn.transform, "", 22, Color.white,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIK.Fill(overlay.rectTransform, 12, 0, 12, 0);
            overlay.verticalOverflow = VerticalWrapMode.Overflow;
            var shadow = overlay.gameObject.AddComponent<Outline>();
            shadow.effectColor = new Color(0, 0, 0, 0.9f);
            shadow.effectDistance = new Vector2(2, -2);

            wormPad = UIK.Node(head, "WormPad");
            UIK.BottomRow(wormPad, 6, 170);
            // Up is y -1 because the worm grid counts rows downward.
            PadButton(wormPad, "g_up", 0, 56, () => Turn(new Vector2Int(0, -1)));
            PadButton(wormPad, "g_down", 0, -56, () => Turn(new Vector2Int(0, 1)));
            PadButton(wormPad, "g_left", -78, 0, () => Turn(new Vector2Int(-1, 0)));
            PadButton(wormPad, "g_right", 78, 0, () => Turn(new Vector2Int(1, 0)));

            runnerPad = UIK.Node(head, "RunnerPad");
            UIK.BottomRow(runnerPad, 10, 120);
            // Jump is wired directly as a click. Duck gets no click action because it depends on
            // the button staying held, through HoldButton.
            UIK.Center(UIK.TextBtn(runnerPad, Loc.Get("game.jump"), 20, UIK.Blue, Color.white, 18, Jump).transform, -90, 0, 160, 90);
            var duck = UIK.TextBtn(runnerPad, Loc.Get("game.duck"), 20, UIK.Card2, Color.white, 18);
            UIK.Center(duck.transform, 90, 0, 160, 90);

            // The button acts on "hold"
            var held = duck.gameObject.AddComponent<HoldButton>();
            // Pointer down sets duckHoldUntil to float.MaxValue, so the time check in ReadKeys
            // stays true. Release or leaving the button sets it to 0, which ends the duck.
            held.OnHold = (down) =>
            {
                if (down) duckHoldUntil = float.MaxValue;
                else duckHoldUntil = 0;
            };
            gamePage.gameObject.SetActive(false);
        }

        private static void PadButton(RectTransform parent, string glyph, float x, float y, Action onClick)
        {
            var b = UIK.IconBtn(parent, glyph, UIK.Card2, Color.white, 30, onClick);
            UIK.Center(b.transform, x, y, 64, 64);
        }

        #endregion

        #region —— Flow

        /// <summary>
        /// Only the menu is rebuilt on show. An open game page stays as it was and takes the keys again.
        /// </summary>
        internal override void OnShow() { if (game < 0) ShowMenu(); else PhoneUI.SetTyping(true); }
        /// <summary>
        /// Hiding during a round drops the state to Ready. The next Begin then calls ResetRound, so
        /// the round is discarded rather than resumed.
        /// </summary>
        internal override void OnHide()
        {
            if (state == State.Playing) state = State.Ready;
            PhoneUI.SetTyping(false);
        }

        /// <summary>
        /// Returns false on the menu so the caller handles Back itself. Inside a game it goes back
        /// to the menu and consumes the press.
        /// </summary>
        internal override bool Back()
        {
            if (game < 0) return false;
            ShowMenu();
            return true;
        }

        /// <summary>
        /// Escape follows the same rule as Back.
        /// </summary>
        internal override bool HandleEscape()
        {
            if (game < 0) return false;
            ShowMenu();
            return true;
        }

        internal override void Refresh()
        {
            // BuildMenu skips the rebuild when the scores are unchanged, so refreshing on the menu
            // redraws only when something moved.
            if (game < 0) BuildMenu();
        }

        /// <summary>
        /// Releases the canvas texture and clears the RawImage's reference to it before the menu is
        /// shown, so the image is left holding no destroyed texture.
        /// </summary>
        private void ShowMenu()
        {
            game = -1;
            state = State.Ready;
            PhoneUI.SetTyping(false);
            canvas?.Release();
            canvas = null;
            screen.texture = null;
            gamePage.gameObject.SetActive(false);
            menuPage.gameObject.SetActive(true);
            menuSignature = int.MinValue;        // force a rebuild
            BuildMenu();
        }

        private void BuildMenu()
        {
            // Folds every table entry and both best scores into one int, with unchecked so
            // overflow wraps instead of throwing. Example: with empty tables, Best(0)=20 and
            // Best(1)=5, sig = 0*31 + 20*3 + 5 = 65. A match with the stored value skips the
            // rebuild.
            int sig = 0;
            foreach (var kv in GameScores.Tables)
                foreach (var e in kv.Value) unchecked { sig = sig * 31 + e.Item1 * 7 + e.Item2; }
            unchecked { sig = sig * 31 + GameScores.Best(GameScores.Worm) * 3 + GameScores.Best(GameScores.Runner); }
            if (sig == menuSignature) return;
            menuSignature = sig;
            UIK.ClearChildren(menuContent);
            GameCard(GameScores.Worm, "game.worm", "game.worm.desc", PhoneAssets.Hex("2fbf71"));
            GameCard(GameScores.Runner, "game.runner", "game.runner.desc", PhoneAssets.Hex("3d8bfd"));
        }

        private void GameCard(int id, string nameKey, string descKey, Color color)
        {
            GameScores.Tables.TryGetValue(id, out var scores);
            // Shows one placeholder row when there are no scores, otherwise up to the top five.
            // Example: 3 scores give h = 180 + 3*26 + 10 = 268.
            int rows = scores == null || scores.Count == 0 ? 1 : Mathf.Min(5, scores.Count);
            float h = 180 + rows * 26 + 10;
            var item = UIK.Item(menuContent, nameKey, h);
            UIK.Fill(UIK.Box(item, "Bg", UIK.Card, 18).rectTransform);

            var icon = UIK.Box(item, "Icon", color, 16);
            UIK.Place(icon.rectTransform, 14, 14, 64, 64);
            UIK.Fill(UIK.Icon(icon.transform, PhoneAssets.GetSprite(id == GameScores.Worm ? "g_worm" : "g_runner"), Color.white).rectTransform, 10, 10, 10, 10);

            UIK.Place(UIK.Label(item, Loc.Get(nameKey), 22, UIK.Text, TextAnchor.UpperLeft, FontStyle.Bold).rectTransform,
                90, 14, 270, 30);
            UIK.Place(UIK.Label(item, Loc.Get(descKey), 15, UIK.Sub).rectTransform, 90, 44, 270, 44);
            UIK.Place(UIK.Label(item, Loc.Get("game.best", GameScores.Best(id)), 15, UIK.Warn,
                TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, 16, 96, 200, 40);

            var play = UIK.TextBtn(item, Loc.Get("game.play"), 19, color, Color.white, 14,
                () => StartGame(id)).transform as RectTransform;
            // Anchors the play button to the card's top-right corner, 14 px in from the edge and
            // 94 px down.
            play.anchorMin = play.anchorMax = new Vector2(1, 1);
            play.pivot = new Vector2(1, 1);
            play.anchoredPosition = new Vector2(-14, -94);
            play.sizeDelta = new Vector2(130, 44);

            UIK.Place(UIK.Label(item, Loc.Get("game.crew"), 15, UIK.Text,
                TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, 16, 150, 300, 26);

            if (scores == null || scores.Count == 0)
            {
                UIK.Place(UIK.Label(item, Loc.Get("game.noscores"), 15, UIK.Sub, TextAnchor.MiddleLeft, FontStyle.Normal).rectTransform, 16, 178, 300, 26);
                return;
            }
            for (int i = 0; i < rows; i++)
            {
                // The local player's row is drawn bold in the warning colour when who equals
                // MyPhone.Me.
                var (who, score) = scores[i];
                bool me = who == MyPhone.Me;
                UIK.Place(UIK.Label(item, $"{i + 1}.  {UIK.Clip(PhoneCalls.PlayerName(who))}", 15,
                    me ? UIK.Warn : UIK.Text, TextAnchor.MiddleLeft,
                    me ? FontStyle.Bold : FontStyle.Normal).rectTransform, 16, 178 + i * 26, 250, 26);
                // Runner scores are distances and go through the game.m text. Worm scores are
                // plain numbers.
                string val = id == GameScores.Runner ? Loc.Get("game.m", score) : score.ToString();
                UIK.Place(UIK.Label(item, val, 15, me ? UIK.Warn : UIK.Sub, TextAnchor.MiddleRight,
                    FontStyle.Bold).rectTransform, 250, 178 + i * 26, 110, 26);
            }
        }

        /// <summary>
        /// Replaces any previous canvas with one sized for the chosen game and assigns its texture
        /// to the RawImage, so each Apply shows up there. The round is reset but left in Ready, so
        /// nothing moves until Begin.
        /// </summary>
        private void StartGame(int id)
        {
            game = id;
            menuPage.gameObject.SetActive(false);
            gamePage.gameObject.SetActive(true);
            canvas?.Release();

            if (id == GameScores.Worm)
            {
                // 15*6 by 20*6 gives 90 by 120 pixels.
                canvas = new PixelCanvas(WormCols * Cell, WormRows * Cell);
                gameTitle.text = Loc.Get("game.worm");
                UIK.Row(screenRt, 12, 480, 18, 18);
            }
            else
            {
                canvas = new PixelCanvas(RunW, RunH);
                gameTitle.text = Loc.Get("game.runner");
                UIK.Row(screenRt, 40, 240, 18, 18);
            }
            screen.texture = canvas.Tex;
            wormPad.gameObject.SetActive(id == GameScores.Worm);
            runnerPad.gameObject.SetActive(id == GameScores.Runner);

            PhoneUI.SetTyping(true);
            ResetRound();
            state = State.Ready;
            Draw();
        }

        private void ResetRound()
        {
            score = 0;
            newBest = false;
            if (game == GameScores.Worm) ResetWorm(); else ResetRunner();
        }

        /// <summary>
        /// During play, a screen tap matters only in the runner, where it jumps. In Ready or Over
        /// it starts a new round.
        /// </summary>
        private void OnScreenTapped()
        {
            if (state == State.Playing) { if (game == GameScores.Runner) Jump(); return; }
            Begin();
        }

        /// <summary>
        /// ResetRound runs here as well as in StartGame, so each restart after Over begins from a
        /// fresh board.
        /// </summary>
        private void Begin()
        {
            if (state == State.Over && Time.unscaledTime - overAt < 0.6f) return;   // guards against a shaky double tap
            ResetRound();
            state = State.Playing;
            PhoneSession.Play2D(PhoneSynth.Click, 0.5f);
        }

        private void GameOver()
        {
            state = State.Over;
            overAt = Time.unscaledTime;
            // Submit's result drives the new-best line on the game-over overlay.
            newBest = GameScores.Submit(game, score);
            PhoneSession.Play2D(PhoneSynth.Error, 0.6f);
            menuSignature = int.MinValue;       // force a menu rebuild
        }

        /// <summary>
        /// Does nothing on the menu or before a canvas exists. Otherwise it draws every frame
        /// whatever the state, so the overlay and the blinking sprites keep updating.
        /// </summary>
        internal override void Tick()
        {
            if (game < 0 || canvas == null) return;

            var kb = Keyboard.current;
            if (kb != null)
            {
                // Pressing the configured open-phone key puts the phone away (unless that press
                // just took it out) and ends this frame's work at once, before any game input or
                // drawing.
                if (PhoneSession.Pressed(kb, PhoneConfig.OpenPhoneKey.Value))
                {
                    UI.TogglePhone();
                    return;
                }
                if (!UI.MouseOnPlayer)
                {
                    // Outside a round, Space starts one. Inside a round, the per-game keys are
                    // read instead.
                    if (state != State.Playing && kb.spaceKey.wasPressedThisFrame) Begin();
                    else if (state == State.Playing) ReadKeys(kb);
                }
            }

            if (state == State.Playing)
            {
                // Unscaled time keeps both games independent of Time.timeScale. The 0.05 s cap
                // keeps a frame hitch from moving the worm or runner by more than 50 ms at once.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                if (game == GameScores.Worm) TickWorm(dt); else TickRunner(dt);
            }
            Draw();
        }

        private void ReadKeys(Keyboard kb)
        {
            if (game == GameScores.Worm)
            {
                // Arrow keys and WASD feed the same Turn calls. Several keys in one frame can
                // queue up to two turns.
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) Turn(new Vector2Int(0, -1));
                if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) Turn(new Vector2Int(0, 1));
                if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) Turn(new Vector2Int(-1, 0));
                if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) Turn(new Vector2Int(1, 0));
            }
            else
            {
                // Space, W and Up jump. Ducking is recomputed every frame from S or Down being
                // held, or from the on-screen button's duckHoldUntil.
                if (kb.spaceKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame) Jump();
                bool hold = kb.sKey.isPressed || kb.downArrowKey.isPressed;
                ducking = hold || Time.unscaledTime < duckHoldUntil;
            }
        }

        #endregion

        #region —— Drawing

        /// <summary>
        /// Repaints the whole canvas from game state on each call and uploads it. It then sets the
        /// score text and the overlay for the current state.
        /// </summary>
        private void Draw()
        {
            if (canvas == null) return;
            if (game == GameScores.Worm) DrawWorm(); else DrawRunner();
            canvas.Apply();

            scoreText.text = game == GameScores.Runner ? Loc.Get("game.m", score) : Loc.Get("game.score", score);

            if (state == State.Ready)
                overlay.text = Loc.Get("game.start") + "\n\n" + Loc.Get(game == GameScores.Worm ? "game.keys.worm" : "game.keys.runner");
            else if (state == State.Over)
                overlay.text = Loc.Get("game.over") + "\n"
                    + (game == GameScores.Runner ? Loc.Get("game.m", score) : Loc.Get("game.score", score))
                    + (newBest ? "\n" + Loc.Get("game.newbest") : "") + "\n\n" + Loc.Get("game.again");
            else
                overlay.text = "";
            // The overlay text is empty while playing. Outside play it uses size 15 for the runner
            // and 20 for the worm.
            overlay.fontSize = state == State.Playing ? 22 : (game == GameScores.Runner ? 15 : 20);
        }

        #endregion

        #region —— Worm

        /// <summary>
        /// Starts with three cells at x 5, 4 and 3 on row 10, head first, moving right, with a step
        /// every 0.16 s.
        /// </summary>
        private void ResetWorm()
        {
            worm.Clear();
            turns.Clear();
            int cy = WormRows / 2;
            for (int i = 0; i < 3; i++) worm.Add(new Vector2Int(5 - i, cy));
            dir = new Vector2Int(1, 0);
            stepTime = 0.16f;
            stepTimer = stepTime;
            PlaceFood();
        }

        /// <summary>
        /// Tries up to 400 random cells, skipping any the worm occupies, and gives the food one of
        /// the four scrapColors at random.
        /// </summary>
        private void PlaceFood()
        {
            for (int tries = 0; tries < 400; tries++)
            {
                var c = new Vector2Int(rng.Next(0, WormCols), rng.Next(0, WormRows));
                if (worm.Contains(c)) continue;
                food = c;
                foodColor = rng.Next(0, 4);
                return;
            }
        }

        /// <summary>
        /// Acts only in the worm game, and outside a round it starts one instead of turning. A turn
        /// is checked against the last queued direction, or dir when none is queued. It is dropped
        /// if it is the same, directly opposite, or if two turns are already waiting. Example:
        /// moving right, pressing up then left within one step queues both, so the worm goes up and
        /// then left. Pressing left alone is dropped as a reverse.
        /// </summary>
        private void Turn(Vector2Int d)
        {
            if (game != GameScores.Worm) return;
            if (state != State.Playing) { Begin(); return; }
            var current = turns.Count > 0 ? LastTurn() : dir;
            if (d == current || d == -current || turns.Count >= 2) return;
            turns.Enqueue(d);
        }

        /// <summary>
        /// Walks the queue to its last element, because Queue only exposes its front. Returns dir
        /// when the queue is empty.
        /// </summary>
        private Vector2Int LastTurn()
        {
            Vector2Int last = dir;
            foreach (var t in turns) last = t;
            return last;
        }

        /// <summary>
        /// Moves one cell each time stepTimer runs out. Because dt is capped at 0.05 and stepTime
        /// never drops below 0.07, the timer always ends positive after a step, so at most one step
        /// happens per frame.
        /// </summary>
        private void TickWorm(float dt)
        {
            stepTimer -= dt;
            if (stepTimer > 0) return;
            stepTimer += stepTime;                                 // also makes up for steps we missed

            if (turns.Count > 0) dir = turns.Dequeue();

            var head = worm[0] + dir;
            bool grow = head == food;
            bool hit = false;
            // When not growing, the tail cell is left out of the self-hit check because it is
            // removed in this same step, so moving into the cell the tail is leaving is allowed.
            // When eating, the tail stays and counts as a hit.
            for (int i = 0; i < worm.Count - (grow ? 0 : 1); i++)
                if (worm[i] == head) { hit = true; break; }
            // Leaving the 15 by 20 grid also ends the round.
            if (head.x < 0 || head.y < 0 || head.x >= WormCols || head.y >= WormRows || hit)
            { GameOver(); return; }

            worm.Insert(0, head);
            if (grow)
            {
                score += 10;
                // Starting from 0.16 s, each food takes off 0.004 s, so the 0.07 s floor is
                // reached after 23 foods.
                stepTime = Mathf.Max(0.07f, stepTime - 0.004f);    // speeds up slightly, down to a floor
                PhoneSession.Play2D(PhoneSynth.Tap, 0.6f);
                // A full board is 15*20 = 300 cells, which leaves no free cell for PlaceFood.
                if (worm.Count >= WormCols * WormRows) { GameOver(); return; }  // reaching it wins
                PlaceFood();
            }
            else worm.RemoveAt(worm.Count - 1);
        }

        /// <summary>
        /// Draws a checkerboard, then the food with a pulsing highlight pixel, then the worm from
        /// tail to head so the head is painted last. Segments are Cell-1 = 5 px wide, which leaves
        /// a 1-px seam between cells.
        /// </summary>
        private void DrawWorm()
        {
            var g = canvas;
            g.Clear(new Color32(16, 22, 20, 255));
            for (int y = 0; y < WormRows; y++)
                for (int x = 0; x < WormCols; x++)
                    if ((x + y) % 2 == 0)
                        g.Rect(x * Cell, y * Cell, Cell, Cell, new Color32(20, 28, 25, 255));

            var fc = scrapColors[foodColor];
            g.Rect(food.x * Cell + 1, food.y * Cell + 1, Cell - 2, Cell - 2, fc);
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
            g.Rect(food.x * Cell + 1, food.y * Cell + 1, 2, 1,
                new Color32(255, 255, 255, (byte)(120 + 135 * pulse)));

            for (int i = worm.Count - 1; i >= 0; i--)
            {
                var p = worm[i];
                bool head = i == 0;
                // t runs from 0 at the head to 1 at the tail, shading the body from bright to dark
                // green. A one-cell worm uses 0 to avoid dividing by zero.
                float t = worm.Count > 1 ? (float)i / (worm.Count - 1) : 0;
                var col = head ? new Color32(140, 255, 170, 255)
                             : Color32.Lerp(new Color32(60, 210, 110, 255), new Color32(30, 120, 70, 255), t);
                // After game over, every segment is pushed 60% toward red.
                if (state == State.Over) col = Color32.Lerp(col, new Color32(200, 60, 60, 255), 0.6f);
                g.Rect(p.x * Cell, p.y * Cell, Cell - 1, Cell - 1, col);
                if (head)   // eye position depends on direction
                {
                    var eye = new Color32(10, 20, 15, 255);
                    // With Cell 6, moving right puts both eyes at column +3 in rows +1 and +3.
                    // Moving left uses column +1. Vertical moves swap the roles of x and y.
                    if (dir.x != 0)
                    {
                        int ex = p.x * Cell + (dir.x > 0 ? 3 : 1);
                        g.Rect(ex, p.y * Cell + 1, 1, 1, eye); g.Rect(ex, p.y * Cell + 3, 1, 1, eye);
                    }
                    else
                    {
                        int ey = p.y * Cell + (dir.y > 0 ? 3 : 1);
                        g.Rect(p.x * Cell + 1, ey, 1, 1, eye); g.Rect(p.x * Cell + 3, ey, 1, 1, eye);
                    }
                }
            }
        }

        #endregion

        #region —— Runner

        /// <summary>
        /// The runner starts at 45 px/s, and the first obstacle arrives after 1.2 s.
        /// </summary>
        private void ResetRunner()
        {
            runY = 0;
            runVel = 0;
            runSpeed = 45f;
            runDist = 0;
            spawnIn = 1.2f;
            runTime = 0;
            ducking = false;
            duckHoldUntil = 0;
            obstacles.Clear();
        }

        private void Jump()
        {
            if (game != GameScores.Runner) return;
            if (state != State.Playing) { Begin(); return; }
            if (runY > 0.01f) return;                       // no jumping again in mid-air
            // An upward speed of 118 px/s against 300 px/s² of gravity gives an apex of about
            // 118²/600 ≈ 23 px and about 0.79 s in the air.
            runVel = 118f;
            PhoneSession.Play2D(PhoneSynth.Tap, 0.4f);
        }

        /// <summary>
        /// Speed climbs 1.6 px/s every second from 45 up to the 140 cap, reached after about 59 s.
        /// The score is the distance divided by 10, rounded down, so 255 px scores 25.
        /// </summary>
        private void TickRunner(float dt)
        {
            runTime += dt;
            runSpeed = Mathf.Min(140f, 45f + runTime * 1.6f);
            runDist += runSpeed * dt;
            score = Mathf.FloorToInt(runDist / 10f);

            // Physics runs only while airborne or rising, and landing clamps to the ground.
            // Holding duck in the air raises gravity to 520 for a faster fall.
            if (runY > 0 || runVel > 0)
            {
                runVel -= (ducking ? 520f : 300f) * dt;
                runY += runVel * dt;
                if (runY <= 0) { runY = 0; runVel = 0; }
            }

            // Iterates backwards so RemoveAt doesn't skip an element. The tuple is a value copy,
            // so the moved x has to be written back. Obstacles are dropped once they pass x -12,
            // off the left edge.
            for (int i = obstacles.Count - 1; i >= 0; i--)
            {
                var o = obstacles[i];
                o.x -= runSpeed * dt;
                if (o.x < -12) obstacles.RemoveAt(i);
                else obstacles[i] = o;
            }

            spawnIn -= dt;
            if (spawnIn <= 0)
            {
                // Overhead bars appear only after 6 s, with a 40% chance. New obstacles enter at x
                // 124, just past the right edge.
                bool overhead = runTime > 6 && rng.NextDouble() < 0.4;
                obstacles.Add((RunW + 4f, overhead));
                // The gap shrinks from 1.5 s at speed 45 to 0.75 s at speed 140. The actual wait
                // is random between one and two gaps, so 1.5 to 3 s at the start.
                float gap = Mathf.Lerp(1.5f, 0.75f, Mathf.InverseLerp(45f, 140f, runSpeed));
                spawnIn = gap + (float)rng.NextDouble() * gap;
            }

            GetPlayerBox(out float px0, out float px1, out float py0, out float py1);
            foreach (var o in obstacles)
            {
                GetObstacleBox(o, out float ox0, out float ox1, out float oy0, out float oy1);
                // Axis-aligned overlap with strict comparisons, so boxes whose edges only touch
                // don't collide.
                if (px1 > ox0 && px0 < ox1 && py1 > oy0 && py0 < oy1) { GameOver(); return; }
            }
        }

        /// <summary>
        /// The standing box is 6 by 12, spanning x 18 to 24, with its feet at Ground minus runY.
        /// Ducking on the ground squashes it to 9 by 6. Ducking in the air keeps the full size.
        /// </summary>
        private void GetPlayerBox(out float x0, out float x1, out float y0, out float y1)
        {
            bool squash = ducking && runY <= 0.01f;
            float h = squash ? 6f : 12f;
            float w = squash ? 9f : 6f;

            x0 = 18; x1 = x0 + w;
            y1 = Ground - runY; y0 = y1 - h;
        }

        private static void GetObstacleBox((float x, bool overhead) o, out float x0, out float x1, out float y0, out float y1)
        {
            // The overhead bar spans y 50 to 56 and a floor obstacle spans y 63 to 66. Standing (y
            // 54 to 66) hits the bar, but ducking (y 60 to 66) passes under it. Clearing a floor
            // obstacle needs runY of at least 3, so the feet are above 63.
            if (o.overhead) { x0 = o.x; x1 = o.x + 8; y0 = 50; y1 = 56; }
            else { x0 = o.x + 1; x1 = o.x + 6; y0 = 63; y1 = 66; }
        }

        /// <summary>
        /// The pillars scroll at 0.3 of the distance and repeat every 24 px. The ground dashes
        /// scroll at the full distance every 12 px, so the floor moves faster than the backdrop.
        /// Indices start at -1 so that a tile sliding off the left edge still fills the gap.
        /// </summary>
        private void DrawRunner()
        {
            var g = canvas;
            g.Clear(new Color32(14, 17, 24, 255));

            float scroll = runDist * 0.3f;
            for (int i = -1; i < 7; i++)
            {
                int bx = Mathf.RoundToInt(i * 24 - Mathf.Repeat(scroll, 24f));
                g.Rect(bx, 10, 3, 56, new Color32(26, 32, 44, 255));
                // Each window light is at alpha 160 for most of its cycle and drops to 40 briefly.
                // The i*0.37 offset keeps the pillars blinking out of step.
                g.Rect(bx + 8, 20, 6, 2, new Color32(255, 196, 90, (byte)(Mathf.Repeat(i * 0.37f + runTime, 1f) < 0.85f ? 160 : 40)));
            }
            g.Rect(0, 18, RunW, 2, new Color32(30, 38, 52, 255));
            g.Rect(0, Ground, RunW, RunH - Ground, new Color32(36, 40, 48, 255));

            float groundScroll = Mathf.Repeat(runDist, 12f);
            for (int i = -1; i < 12; i++)
                g.Rect(Mathf.RoundToInt(i * 12 - groundScroll), 70, 6, 1, new Color32(70, 76, 90, 255));

            // obstacles
            foreach (var o in obstacles)
            {
                GetObstacleBox(o, out float ox0, out float ox1, out float oy0, out float oy1);
                // Sprites are drawn from the same boxes used for collision, rounded to whole
                // pixels, so what is seen matches what hits.
                int x = Mathf.RoundToInt(ox0), y = Mathf.RoundToInt(oy0);
                if (o.overhead)
                {
                    g.Rect(x, y, 8, 4, new Color32(150, 160, 175, 255));
                    g.Rect(x - 2, y - 1, 12, 1, new Color32(200, 210, 220, 255));
                    // The warning light toggles between bright and dim about four times a second.
                    g.Rect(x + 3, y + 4, 2, 2, new Color32(255, 60, 60, Mathf.Repeat(runTime * 4f, 1f) < 0.5f ? (byte)255 : (byte)90));
                }
                else
                {
                    g.Rect(x, y + 1, 6, 2, new Color32(90, 96, 90, 255));
                    g.Rect(x + 2, y, 2, 1, new Color32(255, 50, 50, Mathf.Repeat(runTime * 3f + o.x * 0.1f, 1f) < 0.5f ? (byte)255 : (byte)80));
                }
            }

            GetPlayerBox(out float px0, out float px1, out float py0, out float py1);
            int lx = Mathf.RoundToInt(px0), ly = Mathf.RoundToInt(py0);
            int lw = Mathf.RoundToInt(px1 - px0), lh = Mathf.RoundToInt(py1 - py0);
            var body = state == State.Over ? new Color32(200, 70, 60, 255) : new Color32(232, 121, 58, 255);

            g.Rect(lx, ly, lw, lh, body);
            g.Rect(lx + lw - 3, ly + 1, 2, 2, new Color32(170, 220, 255, 255));
            // The stepping foot is drawn only while standing on the ground during play. Ducking
            // makes lh 6, so it is skipped. Its x alternates between two offsets as distance
            // grows.
            if (lh > 6 && runY <= 0.01f && state == State.Playing)
            {
                bool step = Mathf.Repeat(runDist * 0.15f, 1f) < 0.5f;
                g.Rect(lx + (step ? 0 : 3), ly + lh, 2, 1, body);
            }
        }

        #endregion

        #region —— Pixel canvas

        /// <summary>
        /// Keeps a CPU-side Color32 array the size of the texture. Drawing writes into the array,
        /// and Apply uploads it in one call. Point filtering and clamping keep the pixels
        /// hard-edged when the image is scaled up.
        /// </summary>
        private sealed class PixelCanvas
        {
            internal readonly int W, H;
            internal readonly Texture2D Tex;
            private readonly Color32[] px;

            internal PixelCanvas(int w, int h)
            {
                W = w; H = h;
                Tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                Tex.filterMode = FilterMode.Point;
                Tex.wrapMode = TextureWrapMode.Clamp;
                Tex.name = nameof(CompanyPhone) + "_Game";
                px = new Color32[w * h];
            }
            internal void Clear(Color32 c)
            {
                for (int i = 0; i < px.Length; i++) px[i] = c;
            }
            /// <summary>
            /// Clips to the canvas, so the off-screen parts of scrolling sprites are cut off. Rows
            /// are flipped because texture rows start at the bottom: with H 80, y 0 is written to
            /// row 79, the top, so callers work with y growing downward. Partly transparent colours
            /// blend with the existing pixel by a/255, and opaque ones overwrite it.
            /// </summary>
            internal void Rect(int x, int y, int w, int h, Color32 c)
            {
                int x0 = Mathf.Max(0, x), x1 = Mathf.Min(W, x + w);
                int y0 = Mathf.Max(0, y), y1 = Mathf.Min(H, y + h);
                bool blend = c.a < 255;
                for (int yy = y0; yy < y1; yy++)
                {
                    int row = (H - 1 - yy) * W;
                    for (int xx = x0; xx < x1; xx++)
                        px[row + xx] = blend ? Color32.Lerp(px[row + xx], c, c.a / 255f) : c;
                }
            }
            internal void Apply()
            {
                Tex.SetPixels32(px);
                Tex.Apply(false);
            }
            /// <summary>
            /// Destroys the texture. Callers drop their reference to the canvas afterwards.
            /// </summary>
            internal void Release()
            {
                if (Tex != null) UnityEngine.Object.Destroy(Tex);
            }
        }

        #endregion

        #region —— Input

        /// <summary>
        /// Reports a press as true, and a release or the pointer leaving as false, so dragging off
        /// the button also ends the hold.
        /// </summary>
        private sealed class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            internal Action<bool> OnHold;

            public void OnPointerDown(PointerEventData e) => OnHold?.Invoke(true);
            public void OnPointerUp(PointerEventData e) => OnHold?.Invoke(false);
            public void OnPointerExit(PointerEventData e) => OnHold?.Invoke(false);
        }

        #endregion
    }
}
