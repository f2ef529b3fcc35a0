/*
 * Builds and runs the main-menu scene: a Myra widget tree with a four-item vertical menu, three
 * overlapping content areas (credits, instructions and a new-game form), and sound/music toggle
 * buttons. Init builds the widgets once and wires their events; menu handlers show at most one
 * content area at a time through HideAll and the three toggle flags. The new-game form gates its
 * GO button through ValidateStartGame, and its click copies name, color, class and IP text into
 * Global before setting StatusCode to NEW_GAME. Update fades the title and keeps the audio buttons
 * in step with the Audio flags; Draw renders the title, the widgets and the icons in one
 * SpriteBatch pass.
 */
using Library;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;
using Myra;
using Myra.Graphics2D;
using Myra.Graphics2D.Brushes;
using Myra.Graphics2D.UI;
using Myra.MML;
using System.Linq;

namespace Ellaren.Adapt
{
    public class MainMenu : IScene
    {
        private Panel frmMain;
        /// <summary>
        /// Owns the widget tree; Init sets its Root once and Draw renders it each frame.
        /// </summary>
        private Desktop Desktop = new Desktop();
        /// <summary>
        /// The scene's outcome: Init sets RUNNING, the GO button sets NEW_GAME and Quit sets
        /// CLOSED, so a caller polling this value learns when to leave the menu.
        /// </summary>
        public StatusCode StatusCode { get; private set; }
        /// <summary>
        /// Gray level of the title text, raised by Update from 40 toward 255 and clamped there.
        /// </summary>
        private float rgb = 40;
        /// <summary>
        /// Milliseconds gathered since the last step of the title fade; reset to zero at each step.
        /// </summary>
        private double timeSpent = 0;

        /// <summary>
        /// At most one of these three flags is true, because every Show method calls HideAll before
        /// setting its own; Draw uses them to decide whether to frame the content area.
        /// </summary>
        private bool creditsToggled = false;
        private bool newGameToggled = false;
        private bool instructionsToggled = false;

        private Label lblCredits;
        private Label lblColor;
        private Label lblInstructions;
        private Label lblDescription;

        private Slider sliderR;
        private Slider sliderG;
        private Slider sliderB;

        private TextBox txtPlayerName;
        private TextBox txtIPAddr;

        private Panel pnlNewGame;
        private TextButton btnStartGame;
        private ImageButton btnSound;
        private ImageButton btnMusic;

        /// <summary>
        /// Class buttons in creation order; ValidateStartGame and btnStartGame_Click scan this list
        /// for the pressed one.
        /// </summary>
        private System.Collections.Generic.List<TextButton> classBtns;

        public void Init()
        {
            // Widgets are built only on the first call, so a later Init keeps the earlier tree and
            // its state and only resets StatusCode.
            if (frmMain == null)
            {
                frmMain = new Panel();

                // Starts in the pressed state when sound is on; Update keeps this in sync
                // afterward.
                btnSound = new ImageButton("")
                {
                    Left = 10,
                    Top = 726,
                    Width = 64,
                    Height = 64,
                    Toggleable = true,
                    IsPressed = Audio.soundOn,
                    PressedBackground = new SolidBrush(Color.Gray)
                };
                btnSound.Click += BtnSound_Click;

                btnMusic = new ImageButton("")
                {
                    Left = 84,
                    Top = 726,
                    Width = 64,
                    Height = 64,
                    Toggleable = true,
                    IsPressed = Audio.musicOn,
                    PressedBackground = new SolidBrush(Color.Gray)
                };
                btnMusic.Click += BtnMusic_Click;

                MenuItem mnuItemStartNewGame = new MenuItem();
                // The leading spaces indent the label text inside the 400-wide menu.
                mnuItemStartNewGame.Text = "        Start New Game";
                mnuItemStartNewGame.Id = "_menuItemStartNewGame";
                mnuItemStartNewGame.Selected += MnuItemStartNewGame_Selected;

                MenuItem mnuItemInstructions = new MenuItem();
                mnuItemInstructions.Text = "        How to Play";
                mnuItemInstructions.Id = "_menuItemInstructions";
                mnuItemInstructions.Selected += MnuItemHowToPlay_Selected;

                MenuItem mnuItemCredits = new MenuItem();
                mnuItemCredits.Text = "        Credits";
                mnuItemCredits.Id = "_menuItemCredits";
                mnuItemCredits.Selected += MnuItemCredits_Selected;

                MenuItem mnuItemQuit = new MenuItem();
                mnuItemQuit.Text = "        Quit";
                mnuItemQuit.Id = "_menuItemQuit";
                mnuItemQuit.Selected += MnuItemQuit_Selected;

                // Transparent background and border leave only the label text and the selection
                // highlights visible over the cleared screen.
                VerticalMenu mainMenu = new VerticalMenu()
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,

                    LabelFont = MyraEnvironment.DefaultAssetManager.Load<FontStashSharp.SpriteFontBase>("font/micross.fnt"),
                    LabelColor = Color.WhiteSmoke,

                    SelectionHoverBackground = new SolidBrush("#808080FF"),
                    SelectionBackground = new SolidBrush("#BBBBBBFF"),
                    LabelHorizontalAlignment = HorizontalAlignment.Left,
                    HoverIndexCanBeNull = true,
                    Background = new SolidBrush("#00000000"),
                    Border = new SolidBrush("#00000000"),
                    Id = "_mainMenu",
                    Items =
                    {
                        mnuItemStartNewGame, mnuItemInstructions, mnuItemCredits, mnuItemQuit
                    },
                    Width = 400
                };

                // credits
                creditsToggled = false;
                newGameToggled = false;
                instructionsToggled = false;

                // Credits, instructions and the new-game panel share the same 520,220 rectangle of
                // 410 by 510, so they overlap and only HideAll plus one Show call decides which
                // one appears.
                lblCredits = new Label()
                {
                    Left = 520,
                    Top = 220,
                    Width = 410,
                    Height = 510,
                    Text = "Game created by: Ellaren\r\n" +
                    "Event: \"Stuck at home\" Game Jam, 2020\r\n" +
                    "Game theme: \"The more you have, the worse it is\"\r\n\r\n" +
                    "Art and assets from: Google, mostly...\r\n" +
                    "Sound & music: also Google\r\n\r\n" +
                    "Used Framework/Libraries:\r\n - " +
                    "MonoGame\r\n - Lidgren\r\n - Myra\r\n",
                    Visible = creditsToggled
                };

                lblInstructions = new Label()
                {
                    Left = 520,
                    Top = 220,
                    Width = 410,
                    Height = 510,
                    Text = "Your mission: " +
                    "\r\n    KILL the BOSS. It grows stronger for every opponent it " +
                    "\r\n    faces." +
                    "\r\n\r\nControls:" +
                    "\r\n    Movement: WASD keys" +
                    "\r\n    Aim: Mouse" +
                    "\r\n    Shoot: Left mouse button" +
                    "\r\n    Activate special ability: E or Space" +
                    "\r\n    Toggle sound: F2" +
                    "\r\n    Toggle music: F3",
                    Visible = instructionsToggled
                };

                pnlNewGame = new Panel()
                {
                    Left = 520,
                    Top = 220,
                    Width = 410,
                    Height = 510,
                    Visible = newGameToggled
                };

                Label lbl = new Label()
                {
                    Left = 20,
                    Top = 20,
                    Text = "Personalize your hero:"
                };
                pnlNewGame.Widgets.Add(lbl);

                lbl = new Label()
                {
                    Left = 20,
                    Top = 50,
                    Text = "Name:"
                };
                pnlNewGame.Widgets.Add(lbl);

                // Prefilled from Global.playerName, so the last stored name reappears in the form.
                txtPlayerName = new TextBox()
                {
                    Left = 120,
                    Top = 50,
                    Width = 280,
                    TextColor = Color.Yellow,
                    Text = Global.playerName
                };
                txtPlayerName.TextChanged += Txt_TextChanged;
                pnlNewGame.Widgets.Add(txtPlayerName);

                lbl = new Label()
                {
                    Left = 20,
                    Top = 80,
                    Text = "Color:"
                };
                pnlNewGame.Widgets.Add(lbl);

                // Color swatch: its background is repainted by Slider_ValueChanged from the three
                // slider values.
                lblColor = new Label()
                {
                    Left = 120,
                    Top = 80,
                    Width = 280,
                    Border = new SolidBrush(Color.White),
                    BorderThickness = new Thickness(1),
                    TextColor = Color.Red
                };
                pnlNewGame.Widgets.Add(lblColor);

                lbl = new Label()
                {
                    Left = 100,
                    Top = 110,
                    Text = "R:",
                    TextColor = Color.Red
                };
                pnlNewGame.Widgets.Add(lbl);

                lbl = new Label()
                {
                    Left = 100,
                    Top = 140,
                    Text = "G:",
                    TextColor = Color.Green
                };
                pnlNewGame.Widgets.Add(lbl);

                lbl = new Label()
                {
                    Left = 100,
                    Top = 170,
                    Text = "B:",
                    TextColor = Color.Blue
                };
                pnlNewGame.Widgets.Add(lbl);

                // Maximum 255 keeps each channel inside a Color byte; the start value comes from
                // the stored player color.
                sliderR = new HorizontalSlider()
                {
                    Left = 120,
                    Top = 110,
                    Width = 280,
                    Maximum = 255,
                    Value = Global.playerColor.R
                };
                pnlNewGame.Widgets.Add(sliderR);

                sliderG = new HorizontalSlider()
                {
                    Left = 120,
                    Top = 140,
                    Width = 280,
                    Maximum = 255,
                    Value = Global.playerColor.G
                };
                pnlNewGame.Widgets.Add(sliderG);

                sliderB = new HorizontalSlider()
                {
                    Left = 120,
                    Top = 170,
                    Width = 280,
                    Maximum = 255,
                    Value = Global.playerColor.B
                };
                pnlNewGame.Widgets.Add(sliderB);

                sliderR.ValueChanged += Slider_ValueChanged;
                sliderG.ValueChanged += Slider_ValueChanged;
                sliderB.ValueChanged += Slider_ValueChanged;
                // Paints the swatch once with the starting slider values; the handler reads the
                // sliders directly and ignores its arguments, so the null argument is not used.
                Slider_ValueChanged(this, null);

                lbl = new Label()
                {
                    Left = 20,
                    Top = 200,
                    Text = "Class:"
                };
                pnlNewGame.Widgets.Add(lbl);

                classBtns = new System.Collections.Generic.List<TextButton>();

                // Class buttons sit in two rows of three at Left 120, 217 and 314: each is 86 wide
                // with an 11-pixel gap, so the row ends at 400 like the text boxes.
                TextButton btn = new TextButton()
                {
                    Toggleable = true,
                    Tag = PlayerClass.GUNNER,
                    PressedBackground = new SolidBrush(Color.Gray),
                    Width = 86,
                    Height = 60,
                    Left = 120,
                    Top = 200
                };
                // Button text is the enum name of the Tag, and the Tag is later cast back to
                // PlayerClass when the game starts.
                btn.Text = btn.Tag.ToString();
                btn.Click += Btn_Click;
                pnlNewGame.Widgets.Add(btn);
                classBtns.Add(btn);

                btn = new TextButton()
                {
                    Toggleable = true,
                    Tag = PlayerClass.SHOTGUNNER,
                    PressedBackground = new SolidBrush(Color.Gray),
                    Width = 86,
                    Height = 60,
                    Left = 217,
                    Top = 200
                };
                btn.Text = btn.Tag.ToString();
                btn.Click += Btn_Click;
                pnlNewGame.Widgets.Add(btn);
                classBtns.Add(btn);

                btn = new TextButton()
                {
                    Toggleable = true,
                    Tag = PlayerClass.MEDIC,
                    PressedBackground = new SolidBrush(Color.Gray),
                    Width = 86,
                    Height = 60,
                    Left = 314,
                    Top = 200
                };
                btn.Text = btn.Tag.ToString();
                btn.Click += Btn_Click;
                pnlNewGame.Widgets.Add(btn);
                classBtns.Add(btn);

                btn = new TextButton()
                {
                    Toggleable = true,
                    Tag = PlayerClass.BRUISER,
                    PressedBackground = new SolidBrush(Color.Gray),
                    Width = 86,
                    Height = 60,
                    Left = 120,
                    Top = 270
                };
                btn.Text = btn.Tag.ToString();
                btn.Click += Btn_Click;
                pnlNewGame.Widgets.Add(btn);
                classBtns.Add(btn);

                // Added to classBtns but hidden, so the user cannot press it.
                btn = new TextButton()
                {
                    Toggleable = true,
                    Tag = PlayerClass.BERSERKER,
                    PressedBackground = new SolidBrush(Color.Gray),
                    Width = 86,
                    Height = 60,
                    Left = 217,
                    Top = 270,
                    Visible = false
                };
                btn.Text = btn.Tag.ToString();
                btn.Click += Btn_Click;
                pnlNewGame.Widgets.Add(btn);
                classBtns.Add(btn);

                btn = new TextButton()
                {
                    Toggleable = true,
                    Tag = PlayerClass.FARMER,
                    PressedBackground = new SolidBrush(Color.Gray),
                    Width = 86,
                    Height = 60,
                    Left = 314,
                    Top = 270,
                    Visible = false
                };
                btn.Text = btn.Tag.ToString();
                btn.Click += Btn_Click;
                pnlNewGame.Widgets.Add(btn);
                classBtns.Add(btn);

                // Filled by Btn_Click with the weapon and ability of the chosen class.
                lblDescription = new Label()
                {
                    Left = 120,
                    Top = 350,
                    Text = ""
                };
                pnlNewGame.Widgets.Add(lblDescription);

                lbl = new Label()
                {
                    Left = 20,
                    Top = 425,
                    Text = "IP address:"
                };
                pnlNewGame.Widgets.Add(lbl);

                // TextChanged rechecks the GO button, so an empty address disables it.
                txtIPAddr = new TextBox()
                {
                    Left = 120,
                    Top = 425,
                    Width = 280,
                    TextColor = Color.Yellow,
                    Text = "127.0.0.1"
                };
                txtIPAddr.TextChanged += Txt_TextChanged;
                pnlNewGame.Widgets.Add(txtIPAddr);

                // Enabled and colored only by ValidateStartGame.
                btnStartGame = new TextButton()
                {
                    Text = "GO",
                    Font = MyraEnvironment.DefaultAssetManager.Load<FontStashSharp.SpriteFontBase>("font/micross.fnt"),
                    PressedBackground = new SolidBrush(Color.Gray),
                    Left = 120,
                    Top = 455,
                    Width = 280,
                    Height = 45
                };
                btnStartGame.Click += btnStartGame_Click;
                pnlNewGame.Widgets.Add(btnStartGame);

                // Sets the GO button's first state: a name and address may be prefilled, but no
                // class button is pressed yet, so it starts disabled.
                ValidateStartGame();

                // Add order sets draw order: the audio buttons come last and so lie above the
                // content areas.
                frmMain.Widgets.Add(mainMenu);
                frmMain.Widgets.Add(lblCredits);
                frmMain.Widgets.Add(pnlNewGame);
                frmMain.Widgets.Add(lblInstructions);

                frmMain.Widgets.Add(btnSound);
                frmMain.Widgets.Add(btnMusic);

                Desktop.Root = frmMain;
            }

            // Runs on every Init, including calls that skip the widget build, so the scene can be
            // reused after it returned NEW_GAME or CLOSED.
            this.StatusCode = StatusCode.RUNNING;
        }

        private void BtnMusic_Click(object sender, System.EventArgs e)
        {
            // Only the flag changes here; Update and Draw read it each frame for the button state
            // and icon tint.
            Audio.musicOn = !Audio.musicOn;
        }

        private void BtnSound_Click(object sender, System.EventArgs e)
        {
            Audio.soundOn = !Audio.soundOn;
        }

        private void MnuItemHowToPlay_Selected(object sender, System.EventArgs e)
        {
            Audio.Play(Audio.click);

            // Choosing the item that is already open closes it; choosing it while closed shows it
            // and hides whatever else was open.
            if (instructionsToggled)
            {
                HideAll();
            }
            else
            {
                ShowInstructions();
            }
        }

        /// <summary>
        /// GO is enabled only when the name text and the address text are both non-empty and at
        /// least one class button is pressed.
        /// </summary>
        private void ValidateStartGame()
        {
            // validate if user can start game
            if (string.IsNullOrEmpty(txtPlayerName.Text) ||
                string.IsNullOrEmpty(txtIPAddr.Text) ||
                classBtns.All(x => x.IsPressed == false))
            {
                btnStartGame.Enabled = false;
                // Near-black, mostly transparent text makes the disabled button look dimmed; the
                // same tint marks muted audio icons in Draw.
                btnStartGame.TextColor = new Color(30, 30, 30, 10);
            }
            else
            {
                btnStartGame.Enabled = true;
                btnStartGame.TextColor = Color.Yellow;
            }
        }

        private void btnStartGame_Click(object sender, System.EventArgs e)
        {
            Audio.Play(Audio.click);

            // Text is stored as typed; only emptiness is checked in ValidateStartGame.
            Global.connectIP = txtIPAddr.Text;   

            // store data
            Global.playerName = txtPlayerName.Text;
            // Slider values are floats cast to int, so a fractional value is truncated, e.g. 127.9
            // becomes 127.
            Global.playerColor = new Color((int)sliderR.Value, (int)sliderG.Value, (int)sliderB.Value);
            // First throws when no class button is pressed, so this depends on ValidateStartGame
            // having left GO enabled only when one is.
            Global.playerClass = (PlayerClass)classBtns.First(x => x.IsPressed).Tag;

            // Data is stored in Global before the status changes, so the caller reading NEW_GAME
            // finds name, color, class and address ready.
            this.StatusCode = StatusCode.NEW_GAME;
        }

        private void Txt_TextChanged(object sender, Myra.Utility.ValueChangedEventArgs<string> e)
        {
            ValidateStartGame();
        }

        private void Btn_Click(object sender, System.EventArgs e)
        {
            Audio.Play(Audio.click);

            // Only the class buttons subscribe to this handler, so the sender is one of them.
            var btn = (TextButton)sender;

            // The buttons are toggleable, so a click on an already pressed button leaves it
            // unpressed and skips this block; no class is then selected and ValidateStartGame
            // disables GO.
            if (btn.IsPressed)
            {
                // Unpressing every button and repressing the clicked one makes the list act as a
                // single choice.
                classBtns.ForEach(x => x.IsPressed = false);
                btn.IsPressed = true;

                // show class description
                switch ((PlayerClass)btn.Tag)
                {
                    case PlayerClass.BRUISER:
                        lblDescription.Text = "Weapon: SWORD\r\nSpecial ability: Blink";
                        break;

                    case PlayerClass.GUNNER:
                        lblDescription.Text = "Weapon: SUBMACHINE GUN\r\nSpecial ability: Sprint";
                        break;

                    case PlayerClass.MEDIC:
                        lblDescription.Text = "Weapon: PISTOL\r\nSpecial ability: Healing aura";
                        break;

                    case PlayerClass.SHOTGUNNER:
                        lblDescription.Text = "Weapon: SHOTGUN\r\nSpecial ability: Deployable turret";
                        break;
                }
            }

            // Rechecked on every click because the pressed set can go from one to none or from
            // none to one.
            ValidateStartGame();
        }

        private void Slider_ValueChanged(object sender, Myra.Utility.ValueChangedEventArgs<float> e)
        {
            // Rebuilds the swatch from all three sliders on any change, e.g. R=255, G=128, B=0
            // paints it orange.
            lblColor.Background = new SolidBrush(new Color((int)sliderR.Value, (int)sliderG.Value, (int)sliderB.Value));
        }

        private void MnuItemStartNewGame_Selected(object sender, System.EventArgs e)
        {
            Audio.Play(Audio.click);

            // Same open/close toggle as the other menu items: selecting New Game again hides the
            // panel.
            if (newGameToggled)
            {
                HideAll();
            }
            else
            {
                ShowNewGame();
            }
        }

        private void MnuItemCredits_Selected(object sender, System.EventArgs e)
        {
            Audio.Play(Audio.click);

            if (creditsToggled)
            {
                HideAll();
            }
            else
            {
                ShowCredits();
            }
        }

        private void ShowNewGame()
        {
            // HideAll first clears every flag and hides every area, which keeps at most one area
            // open.
            HideAll();
            newGameToggled = true;
            pnlNewGame.Visible = true;
        }

        private void ShowCredits()
        {
            HideAll();
            creditsToggled = true;
            lblCredits.Visible = true;
        }

        private void ShowInstructions()
        {
            HideAll();
            instructionsToggled = true;
            lblInstructions.Visible = true;
        }

        /// <summary>
        /// Resets all three flags and hides all three areas, returning the menu to its empty state
        /// with no frame drawn.
        /// </summary>
        private void HideAll()
        {
            // hide all panels
            creditsToggled = false;
            newGameToggled = false;
            instructionsToggled = false;

            lblCredits.Visible = false;
            pnlNewGame.Visible = false;
            lblInstructions.Visible = false;
        }

        private void MnuItemQuit_Selected(object sender, System.EventArgs e)
        {
            Audio.Play(Audio.click);
            // Only the status changes; closing is left to whoever polls StatusCode.
            this.StatusCode = StatusCode.CLOSED;
        }

        /// <summary>
        /// Runs every frame: the title fade starts after five seconds of total game time, and the
        /// audio buttons mirror the Audio flags.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // fade-in title
            if (gameTime.TotalGameTime.TotalSeconds > 5 && rgb < 255)
            {
                // Time is summed per frame so the fade speed does not depend on frame rate.
                timeSpent += gameTime.ElapsedGameTime.TotalMilliseconds;

                // One gray step per 500 ms: from 40 to 255 takes 215 steps, about 107.5 seconds
                // after the five-second wait.
                if (timeSpent > 500)
                {
                    rgb++;
                    timeSpent = 0;
                }

                // Guards the float against going past the byte range used for the Color channels
                // in Draw.
                if (rgb > 255) rgb = 255;
            }

            // update GUI active/inactive buttons
            if (Audio.soundOn != btnSound.IsPressed)
            {
                // The flags can change without a click on these buttons, so the pressed state is
                // copied from them rather than kept separately.
                btnSound.IsPressed = Audio.soundOn;
            }

            if (Audio.musicOn != btnMusic.IsPressed)
            {
                btnMusic.IsPressed = Audio.musicOn;
            }
        }

        public void Draw(GameTime gameTime)
        {
            // Clears to the same 40 gray that rgb starts at, so the title begins nearly invisible
            // against the background.
            Global.graphics.GraphicsDevice.Clear(new Color(40, 40, 40));

            Global.sb.Begin(SpriteSortMode.Deferred);

            // title
            Color titleColor = new Color((int)rgb, (int)rgb, (int)rgb);
            // Built on every frame; the first line holds the word that gets the gold overlay.
            string title = "ADAPT. REACT. READAPT. APT.\r\n" +
                "-- Michael Scott\r\n" +
                "-- Ellaren";
            
            Global.sb.DrawString(Global.fontTitle, title, new Vector2(100, 100), titleColor);
            // Drawn at the same position as the fading title, so the first word stays gold and
            // covers the gray copy under it.
            Global.sb.DrawString(Global.fontTitle, "ADAPT.", new Vector2(100, 100), Color.Gold);

            // Widgets render inside the open SpriteBatch pass, between the title and the frame.
            Desktop.Render();

            // The yellow frame at 500,200 of 450 by 550 surrounds the shared content rectangle at
            // 520,220 of 410 by 510 with a 20-pixel margin, and it is drawn only while one area is
            // open.
            if (creditsToggled || newGameToggled || instructionsToggled)
                Global.sb.DrawRectangle(500, 200, 450, 550, Color.Yellow, 2);

            // sound and music icons are drawn over the image buttons, tinted by their state
            Global.sb.Draw(Textures.sound, new Rectangle(20, 736, 44, 44), null, Audio.soundOn ? Color.Yellow : new Color(30, 30, 30, 10));
            // The 44-pixel icons start 10 pixels inside the 64-pixel buttons at 10,726 and 84,726,
            // which centers them; yellow means on and the dim tint means off.
            Global.sb.Draw(Textures.music, new Rectangle(94, 736, 44, 44), null, Audio.musicOn ? Color.Yellow : new Color(30, 30, 30, 10));

            Global.sb.End();
        }
    }
}
