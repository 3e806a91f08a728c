/*
 * Runs a 6×6 tile-merging game inside a phone page, drawing with XNA on the shared graphics
 * device. OnNavigatedTo loads content, builds a fresh game, restores any saved game and starts a
 * timer whose OnUpdate reads touch gestures and whose OnDraw paints the board. A tap on an empty
 * cell places the pending brick (a Flash works on any cell), and TripleCheck and TripleMake merge
 * groups of three or more equal bricks. Heroes that Alive finds walled in die, and Next then deals
 * the following brick, checks for game over, moves the heroes and commits the turn's score and
 * mana deltas. The slots skip and skip2 hold a brick for later, and the ball spends mana for a
 * special brick. OnNavigatedFrom stops the timer, writes the board to isolated storage or deletes
 * it once the game is over, and stores the settings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Tasks;
using System.IO;
using System.Text;


namespace Bye_Bye_Heroes
{
    public partial class GamePage : PhoneApplicationPage
    {
        /// <summary>
        /// Names the side of a cell where the calling cell lies in TripleCheck and TripleMake, so
        /// the recursive step does not look back at it; Center marks the outermost call, which is
        /// the cell TripleMake upgrades.
        /// </summary>
        private enum Direction
        {
            Center,
            Up,
            Down,
            Left,
            Right
        }
        /// <summary>
        /// Side in pixels of one board cell, so the 6-cell board is 480 pixels wide; the hit tests
        /// in OnUpdate use the same multiples, e.g. GridWidth*4 = 320 and GridWidth*5 = 400 split
        /// the two slots.
        /// </summary>
        const int GridWidth = 80;
        /// <summary>
        /// Screen positions of the pending brick, the two holding slots, the score and mana text
        /// and the ball; the ball's tap area in OnUpdate (x &gt; 390, y &gt; 710) lines up with
        /// V2Ball at (390, 670).
        /// </summary>
        static Vector2 V2Next = new Vector2(0, 60);
        static Vector2 V2Skip = new Vector2(GridWidth * 5, 60);
        static Vector2 V2Skip2 = new Vector2(GridWidth * 4, 60);
        static Vector2 V2Score = new Vector2(10, 710);
        /// <summary>
        /// Centre point of the final score on the game-over screen; OnDraw sets the text origin to
        /// half its measured width.
        /// </summary>
        static Vector2 V2ScoreOver = new Vector2(240, 100);
        static Vector2 V2Mana = new Vector2(40, 750);
        static Vector2 V2Ball = new Vector2(GridWidth * 5 - 10, 670);

        /// <summary>
        /// Isolated storage file holding the saved board; the other constants are keys in the
        /// application settings.
        /// </summary>
        const string FSnap = "game-snapshot";
        const string FHighscore = "highscore";
        const string FMana = "mana";
        const string FSound = "sfx";
        const string FMusic = "bgm";
        const string FPlayed = "played";

        /// <summary>
        /// Uses the ContentManager held by App rather than one of its own.
        /// </summary>
        ContentManager contentManager;
        GameTimer timer;
        SpriteBatch spriteBatch;
        Texture2D TBackground;
        Texture2D TForeground;
        Texture2D TBackgroundOver;
        Texture2D T80Ground;
        Texture2D T80Anything;
        Texture2D T80Dead0;
        Texture2D T80Dead1;
        Texture2D T80Dragon0;
        Texture2D T80Dragon1;
        Texture2D T80Dragon2;
        Texture2D T80Dragon3;
        Texture2D T80Dragon4;
        Texture2D T80Dragon5;
        Texture2D T80Dragon6;
        Texture2D T80Dragon7;
        Texture2D T80Dragon8;
        Texture2D T80Flash;
        Texture2D T80Hero;
        Texture2D T80HeroSuper;
        Texture2D T80Mana;
        Texture2D T80Finger;
        Texture2D T80Ball;
        Texture2D T80Buy;
        SpriteFont FScore;
        SoundEffect SBall;
        SoundEffect SDead;
        SoundEffect SDefault;
        SoundEffect SFlash;
        SoundEffect SOver;
        SoundEffect SUpgrade;
        Song SMusic;

        /// <summary>
        /// Set from Guide.IsTrialMode; in trial the second slot becomes a buy button and the
        /// game-over check ignores it.
        /// </summary>
        bool trial;

        /// <summary>
        /// Turn counter passed to Brick.Next; it grows only when a tap on the board resolves, not
        /// on slot or ball taps.
        /// </summary>
        int step;
        /// <summary>
        /// Set by Next when no move is left; after that any gesture leaves the page and
        /// OnNavigatedFrom deletes the snapshot.
        /// </summary>
        bool over;
        Brick next;
        /// <summary>
        /// Board indexed [column, row]; every cell always holds a Brick, and the name Ground marks
        /// an empty one.
        /// </summary>
        Brick[,] grid;
        /// <summary>
        /// Holding slots; a Ground name means the slot is empty.
        /// </summary>
        Brick skip;
        Brick skip2;

        int score;
        int highscore;
        int mana;

        bool sound;
        bool music;
        int played;

        Brick ball;
        Random random;

        /// <summary>
        /// Set once NavigationService.GoBack has been called, so later timer ticks do nothing while
        /// the page leaves.
        /// </summary>
        bool goback;

        /// <summary>
        /// Highlight shown under the finger during a FreeDrag; null hides it.
        /// </summary>
        Brick finger;
        /// <summary>
        /// Last touch position; DragComplete carries no position, so a release acts on the last
        /// dragged point.
        /// </summary>
        float xfinger;
        float yfinger;

        /// <summary>
        /// Score and mana change of the latest gesture, reset at the start of each gesture and
        /// shown beside the totals by NumberWithDelta; Next adds them to score and mana, while the
        /// ball tap applies dmana itself.
        /// </summary>
        int dscore;
        int dmana;

        /// <summary>
        /// True only for a trial player who has finished at least one game; then the ad control is
        /// rendered into a texture each frame.
        /// </summary>
        bool advertisementon;
        UIElementRenderer elementRenderer = null;

        public GamePage()
        {
            InitializeComponent();
            contentManager = (App.Current as App).Content;
            timer = new GameTimer();
            // 333333 ticks is 33.3 ms, about 30 updates and draws per second.
            timer.UpdateInterval = TimeSpan.FromTicks(333333);
            timer.Update += OnUpdate;
            timer.Draw += OnDraw;
            // Only these gestures reach OnUpdate: taps act, free drags move the highlight, and
            // DragComplete acts at the last drag point.
            TouchPanel.EnabledGestures = GestureType.Tap | GestureType.FreeDrag | GestureType.DragComplete;

        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Sharing mode lets XNA draw onto this page; OnNavigatedFrom turns it off again.
            SharedGraphicsDeviceManager.Current.GraphicsDevice.SetSharingMode(true);
            spriteBatch = new SpriteBatch(SharedGraphicsDeviceManager.Current.GraphicsDevice);
            TBackground = contentManager.Load<Texture2D>("Background");
            TForeground = contentManager.Load<Texture2D>("Foreground");
            TBackgroundOver = contentManager.Load<Texture2D>("Background-Over");
            T80Ground = contentManager.Load<Texture2D>(@"80x120\Ground");
            T80Anything = contentManager.Load<Texture2D>(@"80x120\Anything");
            T80Dead0 = contentManager.Load<Texture2D>(@"80x120\Dead-0");
            T80Dead1 = contentManager.Load<Texture2D>(@"80x120\Dead-1");
            T80Dragon0 = contentManager.Load<Texture2D>(@"80x120\Dragon-0");
            T80Dragon1 = contentManager.Load<Texture2D>(@"80x120\Dragon-1");
            T80Dragon2 = contentManager.Load<Texture2D>(@"80x120\Dragon-2");
            T80Dragon3 = contentManager.Load<Texture2D>(@"80x120\Dragon-3");
            T80Dragon4 = contentManager.Load<Texture2D>(@"80x120\Dragon-4");
            T80Dragon5 = contentManager.Load<Texture2D>(@"80x120\Dragon-5");
            T80Dragon6 = contentManager.Load<Texture2D>(@"80x120\Dragon-6");
            T80Dragon7 = contentManager.Load<Texture2D>(@"80x120\Dragon-7");
            T80Dragon8 = contentManager.Load<Texture2D>(@"80x120\Dragon-8");
            T80Flash = contentManager.Load<Texture2D>(@"80x120\Flash");
            T80Hero = contentManager.Load<Texture2D>(@"80x120\Hero");
            T80HeroSuper = contentManager.Load<Texture2D>(@"80x120\Hero-Super");
            T80Mana = contentManager.Load<Texture2D>(@"80x120\Mana");
            T80Finger = contentManager.Load<Texture2D>(@"80x120\Finger-Position");
            T80Ball = contentManager.Load<Texture2D>(@"80x120\Ball");
            T80Buy = contentManager.Load<Texture2D>(@"80x120\Buy");
            FScore = contentManager.Load<SpriteFont>("score");
            SBall = contentManager.Load<SoundEffect>(@"Sound\Ball");
            SDead = contentManager.Load<SoundEffect>(@"Sound\Dead");
            SDefault = contentManager.Load<SoundEffect>(@"Sound\Default");
            SFlash = contentManager.Load<SoundEffect>(@"Sound\Flash");
            SOver = contentManager.Load<SoundEffect>(@"Sound\Over");
            SUpgrade = contentManager.Load<SoundEffect>(@"Sound\Upgrade");
            SMusic = contentManager.Load<Song>("SpringWeather");

            trial = Guide.IsTrialMode;

            // A fresh game is built first; a saved snapshot then overwrites it and reuses the
            // fresh bricks' positions.
            step = 0;
            over = false;
            Brick.Name nextname = Brick.Next(step);
            next = new Brick(nextname, V2Next, TextureForName(nextname), false);
            // 36 empty cells whose positions come from VectorForGrid, e.g. cell (2,1) is drawn at
            // (160, 260).
            grid = new Brick[6, 6];
            for (int i = 0; i < 6; i++)
            {
                for (int j = 0; j < 6; j++)
                {
                    grid[i, j] = new Brick(Brick.Name.Ground, VectorForGrid(i, j), TextureForName(Brick.Name.Ground), false);
                }
            }
            skip = new Brick(Brick.Name.Ground, V2Skip, TextureForName(Brick.Name.Ground), false);
            skip2 = new Brick(Brick.Name.Ground, V2Skip2, TextureForName(Brick.Name.Ground), false);
            score = 0;
            ball = new Brick(Brick.Name.Ground, V2Ball, T80Ball, false);
            random = new Random();
            goback = false;
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            // Snapshot layout, one integer per line: step, next, skip, skip2, score, then the 36
            // cell names column by column ([0,0], [0,1] …), the order OnNavigatedFrom writes. A
            // short or malformed file makes Int32.Parse throw out of this method.
            if (store.FileExists(FSnap))
            {
                IsolatedStorageFileStream file = store.OpenFile(FSnap, FileMode.Open);
                StreamReader reader = new StreamReader(file);
                step = Int32.Parse(reader.ReadLine());
                Brick.Name temp = (Brick.Name)Int32.Parse(reader.ReadLine());
                next = new Brick(temp, next.vector, TextureForName(temp), false);
                temp = (Brick.Name)Int32.Parse(reader.ReadLine());
                skip = new Brick(temp, skip.vector, TextureForName(temp), false);
                temp = (Brick.Name)Int32.Parse(reader.ReadLine());
                skip2 = new Brick(temp, skip2.vector, TextureForName(temp), false);
                score = Int32.Parse(reader.ReadLine());
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        temp = (Brick.Name)Int32.Parse(reader.ReadLine());
                        grid[i, j] = new Brick(temp, grid[i, j].vector, TextureForName(temp), false);
                    }
                }
                reader.Close();
            }

            // Each missing setting gets a default that is written back: highscore, mana and played
            // count 0, sound on, music off.
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (!settings.TryGetValue(FHighscore, out highscore))
            {
                highscore = 0;
                settings[FHighscore] = highscore;
            }
            if (!settings.TryGetValue(FMana, out mana))
            {
                mana = 0;
                settings[FMana] = mana;
            }
            if (!settings.TryGetValue(FSound, out sound))
            {
                sound = true;
                settings[FSound] = sound;
            }
            if (!settings.TryGetValue(FMusic, out music))
            {
                music = false;
                settings[FMusic] = music;
            }
            if (!settings.TryGetValue(FPlayed, out played))
            {
                played = 0;
                settings[FPlayed] = played;
            }

            advertisementon = trial && played > 0;
            // In trial the second slot holds a Ground-named brick with the Buy texture, replacing
            // any restored skip2; OnUpdate opens the store page when it is tapped.
            if (trial)
            {
                skip2 = new Brick(Brick.Name.Ground, V2Skip2, T80Buy, false);
            }
            if (advertisementon)
            {
                // The ad control is made visible and drawn through UIElementRenderer into a 480×90
                // texture that OnDraw lays over the top-left corner.
                adDuplex.Visibility = Visibility.Visible;
                elementRenderer = new UIElementRenderer(adDuplex,480,90);
            }

            // Drops gestures made before the timer runs, so a stale touch from the previous page
            // is not played as a move.
            while (TouchPanel.IsGestureAvailable)
            {
                TouchPanel.ReadGesture();
            }

            timer.Start();
            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // The timer stops first so no tick changes the state while it is being saved.
            timer.Stop();
            SharedGraphicsDeviceManager.Current.GraphicsDevice.SetSharingMode(false);
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            // A finished game leaves no snapshot, so the next visit starts fresh; otherwise the
            // state is written in the order OnNavigatedTo reads it.
            if (over)
            {
                if (store.FileExists(FSnap))
                    store.DeleteFile(FSnap);
            }
            else
            {
                IsolatedStorageFileStream file = store.OpenFile(FSnap, FileMode.Create);
                StreamWriter writer = new StreamWriter(file);
                writer.WriteLine(step);
                writer.WriteLine((int)next.name);
                writer.WriteLine((int)skip.name);
                writer.WriteLine((int)skip2.name);
                writer.WriteLine(score);
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        writer.WriteLine((int)grid[i, j].name);
                    }
                }
                writer.Close();
            }

            // Settings are assigned on every exit so mana, highscore and the played count from
            // this session carry over.
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            settings[FHighscore] = highscore;
            settings[FMana] = mana;
            settings[FSound] = sound;
            settings[FMusic] = music;
            settings[FPlayed] = played;

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Handles each timer tick: starts the music if needed, then drains the queued gestures.
        /// Each early return leaves the remaining gestures queued for the next tick.
        /// </summary>
        void OnUpdate(object sender, GameTimerEventArgs e)
        {
            if (goback)
            {
                return;
            }

            // Music starts only when enabled, not yet started by the app and the game controls the
            // media player; if Play throws, the flag stays false and the next tick tries again.
            if (music && !(App.Current as App).IsOurBackgroundPlaying && MediaPlayer.GameHasControl)
            {
                try
                {
                    MediaPlayer.Play(SMusic);
                    MediaPlayer.Volume = 1.0f;
                    MediaPlayer.IsRepeating = true;
                    (App.Current as App).IsOurBackgroundPlaying = true;
                }
                catch (System.InvalidOperationException)
                {
                }
            }

            while (TouchPanel.IsGestureAvailable)
            {
                // Deltas reset per gesture, drag samples included, so the shown change belongs to
                // the latest action.
                dscore = 0;
                dmana = 0;

                // On the game-over screen any gesture returns to the previous page; the gesture
                // itself is not read.
                if (over)
                {
                    goback = true;
                    NavigationService.GoBack();
                    return;
                }

                GestureSample sample = TouchPanel.ReadGesture();
                if (sample.GestureType != GestureType.DragComplete)
                {
                    xfinger = sample.Position.X;
                    yfinger = sample.Position.Y;
                }
                if (sample.GestureType == GestureType.FreeDrag)
                {
                    // Highlight placement uses the same areas as the tap handling below: ball,
                    // then the two slots, then the board.
                    if (xfinger > GridWidth * 5 - 10 && yfinger > 710)
                    {
                        finger = new Brick(Brick.Name.Ground, V2Ball, T80Finger, false);
                    }
                    else if (yfinger > 60 && yfinger < 180)
                    {
                        if (xfinger > GridWidth * 5)
                        {
                            finger = new Brick(Brick.Name.Ground, V2Skip, T80Finger, false);
                        }
                        else if (xfinger > GridWidth * 4)
                        {
                            finger = new Brick(Brick.Name.Ground, V2Skip2, T80Finger, false);
                        }
                    }
                    else if (xfinger > 0 && xfinger < GridWidth * 6 && yfinger > 220 && yfinger < 220 + GridWidth * 6)
                    {
                        // The touch band starts at y = 220 while VectorForGrid draws from 180, so
                        // a cell's touch square sits 40 pixels below its sprite's top. Example: a
                        // touch at (170, 300) gives column 2, row 1.
                        int x = (int)(xfinger / GridWidth);
                        int y = (int)((yfinger - 220) / GridWidth);
                        finger = new Brick(Brick.Name.Ground, VectorForGrid(x, y), T80Finger, false);
                    }
                    else
                    {
                        finger = null;
                    }
                }
                else
                {
                    finger = null;
                }
                if (sample.GestureType == GestureType.Tap || sample.GestureType == GestureType.DragComplete)
                {
                    // The ball needs at least Brick.ManaForMagic mana; it replaces the pending
                    // brick with Anything or Flash at even odds (random.Next(10) < 5) and discards
                    // the old one. No turn passes: step and Next are untouched.
                    if (xfinger > GridWidth * 5 - 10 && yfinger > 710 && mana >= Brick.ManaForMagic)
                    {
                        if(random.Next(10)<5)
                        {
                            next = new Brick(Brick.Name.Anything, V2Next, TextureForName(Brick.Name.Anything), true);
                        }
                        else
                        {
                            next = new Brick(Brick.Name.Flash, V2Next, TextureForName(Brick.Name.Flash), true);
                        }
                        ball.Rotate();
                        dmana = -Brick.ManaForMagic;
                        mana += dmana;
                        Play(SBall);
                        return;
                    }
                    else if (yfinger > 60 && yfinger < 180)
                    {
                        // Right slot (x > 400): an empty slot takes the pending brick and Next
                        // deals a new one, which also moves the heroes and runs the game-over
                        // check; a filled slot swaps with the pending brick without a turn
                        // passing.
                        if (xfinger > GridWidth * 5)
                        {
                            if (skip.name == Brick.Name.Ground)
                            {
                                skip = next;
                                skip.Move(V2Skip, 25);
                                Next();
                            }
                            else
                            {
                                Brick swap = skip;
                                skip = next;
                                next = swap;
                                skip.Move(V2Skip, 25);
                                next.Move(V2Next, 25);
                            }
                            Play(SBall);
                            return;
                        }
                        else if (xfinger > GridWidth * 4)
                        {
                            // In trial this slot is the buy button and opens the store page; the
                            // loop then goes on with the next gesture.
                            if (trial)
                            {
                                MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                                marketplaceDetailTask.Show();
                            }
                            else
                            {
                                // Same rules as the right slot, with 20 instead of 25 as Move's
                                // second argument.
                                if (skip2.name == Brick.Name.Ground)
                                {
                                    skip2 = next;
                                    skip2.Move(V2Skip2, 20);
                                    Next();
                                }
                                else
                                {
                                    Brick swap = skip2;
                                    skip2 = next;
                                    next = swap;
                                    skip2.Move(V2Skip2, 20);
                                    next.Move(V2Next, 20);
                                }
                                Play(SBall);
                                return;
                            }
                        }

                    }
                    else if (xfinger > 0 && xfinger < GridWidth * 6 && yfinger > 220 && yfinger < 220 + GridWidth * 6)
                    {
                        int x = (int)(xfinger / GridWidth);
                        int y = (int)((yfinger - 220) / GridWidth);
                        // A Flash acts on any cell: a hero or super hero becomes Dead0 and its
                        // score after Upgrade is added; anything else is cleared to Ground and the
                        // score it had is subtracted.
                        if (next.name == Brick.Name.Flash)
                        {
                            Play(SFlash);
                            if (grid[x, y].name == Brick.Name.Hero || grid[x, y].name == Brick.Name.HeroSuper)
                            {
                                grid[x, y].Upgrade(Brick.Name.Dead0, TextureForName(Brick.Name.Dead0));
                                dscore += grid[x, y].score;
                            }
                            else
                            {
                                dscore -= grid[x, y].score;
                                grid[x, y].Upgrade(Brick.Name.Ground, TextureForName(Brick.Name.Ground));
                            }
                            grid[x, y].Flash(T80Flash);
                        }
                        else if (grid[x, y].name == Brick.Name.Ground)
                        {
                            Play(SDefault);
                            // The pending brick object itself moves into the grid and takes the
                            // cell's position; Next replaces next later.
                            grid[x, y] = next;
                            grid[x, y].vector = VectorForGrid(x, y);
                            dscore += grid[x, y].score;
                            bool needsdead = false;

                            // Anything is a wildcard: the cell's name is probed in place, first
                            // downward from Dead1, then downward from Dragon7, stopping at the
                            // first name that forms a group of three or more with equal
                            // neighbours. If neither run finds one, the cell ends up as a plain
                            // Ground brick, but the turn still counts.
                            if (grid[x, y].name == Brick.Name.Anything)
                            {
                                grid[x, y].name = Brick.Name.Dead1;
                                // Only the name changes while probing, so TripleCheck sees each
                                // candidate; the texture is set when the brick is rebuilt below.
                                while (grid[x, y].name != Brick.Name.Ground && TripleCheck(x, y, new bool[6, 6]) < 3)
                                {
                                    grid[x, y].name = Brick.NameToDowngrade(grid[x, y].name);
                                }
                                if (grid[x, y].name != Brick.Name.Ground)
                                {
                                    needsdead = true;
                                }
                                else
                                {
                                    grid[x, y].name = Brick.Name.Dragon7;
                                    while (grid[x, y].name != Brick.Name.Ground && TripleCheck(x, y, new bool[6, 6]) < 3)
                                    {
                                        grid[x, y].name = Brick.NameToDowngrade(grid[x, y].name);
                                    }
                                    if (grid[x, y].name != Brick.Name.Ground)
                                    {
                                        needsdead = true;
                                    }
                                    else
                                    {
                                        // No candidate matched, so the cell becomes an ordinary
                                        // empty brick.
                                        grid[x, y] = new Brick(Brick.Name.Ground, grid[x, y].vector, TextureForName(Brick.Name.Ground), false);
                                    }
                                }
                                // From the matched name it keeps stepping down while lower names
                                // also form a group, then calls NameToUpgrade on the first name
                                // that does not, passing whether the matched name was an
                                // upgradable dragon. The brick is rebuilt so its texture matches
                                // the name, and its score is added on top of the Anything score
                                // counted above.
                                if (needsdead)
                                {
                                    bool wasupgradabledragon = Brick.IsUpgradableDragon(grid[x, y].name);
                                    grid[x, y].name = Brick.NameToDowngrade(grid[x, y].name);
                                    while (grid[x, y].name != Brick.Name.Ground && TripleCheck(x, y, new bool[6, 6]) >= 3)
                                    {
                                        grid[x, y].name = Brick.NameToDowngrade(grid[x, y].name);
                                    }
                                    grid[x, y].name = Brick.NameToUpgrade(grid[x, y].name, wasupgradabledragon);
                                    grid[x, y] = new Brick(grid[x, y].name, grid[x, y].vector, TextureForName(grid[x, y].name), false);
                                    dscore += grid[x, y].score;
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                        // From here the turn resolves: dragon merges at the placed cell, trapped
                        // heroes die, dead bricks merge, then Next runs.
                        step++;
                        bool upgraded = false;
                        // Merging repeats while the placed cell, now upgraded, again forms a group
                        // of three, so one placement can cascade; each TripleCheck gets a fresh
                        // visited array because the search marks it.
                        while (Brick.IsUpgradableDragon(grid[x, y].name) && TripleCheck(x, y, new bool[6, 6]) >= 3)
                        {
                            TripleMake(x, y, new bool[6, 6]);
                            upgraded = true;
                        }
                        bool dead = false;
                        // Every Hero whose connected hero group touches no Ground or super hero is
                        // walled in and turns Dead0, adding its score; the sound plays once
                        // however many die.
                        for (int i = 0; i < 6; i++)
                        {
                            for (int j = 0; j < 6; j++)
                            {
                                if (grid[i, j].name == Brick.Name.Hero && !Alive(i, j, new bool[6, 6]))
                                {
                                    grid[i, j].Upgrade(Brick.Name.Dead0, TextureForName(Brick.Name.Dead0));
                                    dscore += grid[i, j].score;
                                    dead = true;
                                }
                            }
                        }
                        if (dead)
                        {
                            Play(SDead);
                        }
                        // If the placed cell holds a dead brick, its group merges first so the
                        // result lands on the placed cell; the full scan then merges the remaining
                        // dead groups, each at its first cell in scan order (column 0 first, top
                        // to bottom).
                        if (grid[x, y].name == Brick.Name.Dead0 || grid[x, y].name == Brick.Name.Dead1)
                        {
                            while (Brick.IsUpgradableDead(grid[x, y].name) && TripleCheck(x, y, new bool[6, 6]) >= 3)
                            {
                                TripleMake(x, y, new bool[6, 6]);
                                upgraded = true;
                            }
                        }
                        for (int i = 0; i < 6; i++)
                        {
                            for (int j = 0; j < 6; j++)
                            {
                                while (Brick.IsUpgradableDead(grid[i, j].name) && TripleCheck(i, j, new bool[6, 6]) >= 3)
                                {
                                    TripleMake(i, j, new bool[6, 6]);
                                    upgraded = true;
                                }
                            }
                        }
                        if (upgraded)
                        {
                            Play(SUpgrade);
                        }
                        // Next deals the following brick and commits the dscore and dmana gathered
                        // above.
                        Next();
                    }
                }
            }
        }

        /// <summary>
        /// Deals the next pending brick from Brick.Next for the current step, handles a full board,
        /// moves the heroes and commits the turn's deltas. It runs after each board move and after
        /// stashing into an empty slot.
        /// </summary>
        void Next()
        {
            Brick.Name nextname = Brick.Next(step);
            next = new Brick(nextname, V2Next, TextureForName(nextname), true);

            // A full board kills every hero and super hero without adding score, then merges the
            // resulting dead groups, which can free cells again.
            bool gridfilled = true;
            foreach (Brick brick in grid)
            {
                if (brick.name == Brick.Name.Ground)
                {
                    gridfilled = false;
                    break;
                }
            }
            if (gridfilled)
            {
                bool dead = false;
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        if (grid[i, j].name == Brick.Name.Hero || grid[i, j].name == Brick.Name.HeroSuper)
                        {
                            grid[i, j].Upgrade(Brick.Name.Dead0, TextureForName(Brick.Name.Dead0));
                            dead = true;
                        }
                    }
                }
                if (dead)
                {
                    Play(SDead);
                }
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        while (Brick.IsUpgradableDead(grid[i, j].name) && TripleCheck(i, j, new bool[6, 6]) >= 3)
                        {
                            TripleMake(i, j, new bool[6, 6]);
                        }
                    }
                }
                // The dead merges may have emptied cells, so fullness is checked again.
                gridfilled = true;
                foreach (Brick brick in grid)
                {
                    if (brick.name == Brick.Name.Ground)
                    {
                        gridfilled = false;
                        break;
                    }
                }
                // Game over needs a still-full board and no way out: the pending brick is not a
                // Flash, and the right slot, plus the left one outside trial, holds a brick that
                // is not a Flash, since an empty slot could still take the pending brick.
                if (gridfilled && next.name != Brick.Name.Flash && skip.name != Brick.Name.Ground && skip.name != Brick.Name.Flash && (trial || (skip2.name != Brick.Name.Ground && skip2.name != Brick.Name.Flash)))
                {
                    over = true;
                    // Each brick's mana is added to dmana as the final payout, and played grows,
                    // which turns ads on for trial players from the next visit.
                    foreach (Brick brick in grid)
                    {
                        if (brick.mana > 0)
                        {
                            dmana += brick.mana;
                            brick.Fade(T80Mana);
                        }
                    }
                    played++;
                    Play(SOver);
                }
            }

            // Super heroes teleport first, then heroes get two stepping passes. The shared moved
            // array keeps a brick from acting twice, so the second pass only moves heroes that
            // stayed put in the first.
            if (!over)
            {
                bool[,] moved = new bool[6, 6];
                MoveSuperHeroes(moved);
                MoveHeroes(moved);
                MoveHeroes(moved);
            }

            // Score takes the turn's delta here and highscore follows it upward.
            score += dscore;
            if (score >= highscore)
                highscore = score;
            mana += dmana;
        }

        /// <summary>
        /// Each unmoved Hero rolls random.Next(5): 0 stays, 1 and 2 step left and right, 3 and 4
        /// step up and down. It stays put one time in five, and also whenever the step would leave
        /// the board or meet anything but Ground or Dragon0.
        /// </summary>
        void MoveHeroes(bool[,] moved)
        {
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < 6; y++)
                {
                    if (grid[x, y].name == Brick.Name.Hero && !moved[x, y])
                    {
                        int dx;
                        int dy;
                        switch (random.Next(5))
                        {
                            case 1: { dx = -1; dy = 0; break; }
                            case 2: { dx = 1; dy = 0; break; }
                            case 3: { dx = 0; dy = -1; break; }
                            case 4: { dx = 0; dy = 1; break; }
                            default: { dx = 0; dy = 0; break; }
                        }
                        if (dx != 0 || dy != 0)
                        {
                            if (x + dx >= 0 && x + dx < 6 && y + dy >= 0 && y + dy < 6)
                            {
                                // Stepping onto Ground just moves the hero; stepping onto Dragon0
                                // takes that cell through MoveKill and costs 15 times the Dragon0
                                // brick's score.
                                if (grid[x + dx, y + dy].name == Brick.Name.Ground)
                                {
                                    grid[x + dx, y + dy] = grid[x, y];
                                    grid[x + dx, y + dy].Move(VectorForGrid(x + dx, y + dy), 5);
                                    grid[x, y] = new Brick(Brick.Name.Ground, grid[x, y].vector, TextureForName(Brick.Name.Ground), false);
                                    // Marking the destination stops the scan from moving the same
                                    // hero again when it reaches that cell later, e.g. a hero
                                    // moved from column 2 to column 3.
                                    moved[x + dx, y + dy] = true;
                                }
                                else if (grid[x + dx, y + dy].name == Brick.Name.Dragon0)
                                {
                                    dscore -= grid[x + dx, y + dy].score*15;
                                    grid[x + dx, y + dy] = grid[x, y];
                                    grid[x + dx, y + dy].MoveKill(VectorForGrid(x + dx, y + dy), TextureForName(Brick.Name.Dragon0));
                                    grid[x, y] = new Brick(Brick.Name.Ground, grid[x, y].vector, TextureForName(Brick.Name.Ground), false);
                                    moved[x + dx, y + dy] = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each unmoved HeroSuper tries up to five random cells and teleports to the first empty
        /// one; if all five picks are occupied, its own cell included, it stays.
        /// </summary>
        void MoveSuperHeroes(bool[,] moved)
        {
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < 6; y++)
                {
                    if (grid[x, y].name == Brick.Name.HeroSuper && !moved[x, y])
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            int nx = random.Next(6);
                            int ny = random.Next(6);
                            if (grid[nx, ny].name == Brick.Name.Ground)
                            {
                                grid[nx, ny] = grid[x, y];
                                grid[nx, ny].Tele(VectorForGrid(nx, ny));
                                grid[x, y] = new Brick(Brick.Name.Ground, grid[x, y].vector, TextureForName(Brick.Name.Ground), false);
                                // Marked so a super hero teleported into a cell not yet scanned is
                                // not teleported again in this pass.
                                moved[nx, ny] = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search through connected Hero cells that returns true as soon as any reached
        /// cell borders Ground or a HeroSuper. The visited array is shared across the recursion and
        /// must be fresh per call; e.g. heroes at (0,0) and (0,1) with only dragons around them
        /// both return false and both die.
        /// </summary>
        bool Alive(int x, int y, bool[,] visited)
        {
            visited[x, y] = true;
            if (x - 1 >= 0 && !visited[x - 1, y])
            {
                if (grid[x - 1, y].name == Brick.Name.Ground || grid[x - 1, y].name == Brick.Name.HeroSuper)
                {
                    return true;
                }
                else if (grid[x - 1, y].name == Brick.Name.Hero && Alive(x - 1, y, visited))
                {
                    return true;
                }
            }
            if (x + 1 < 6 && !visited[x + 1, y])
            {
                if (grid[x + 1, y].name == Brick.Name.Ground || grid[x + 1, y].name == Brick.Name.HeroSuper)
                {
                    return true;
                }
                else if (grid[x + 1, y].name == Brick.Name.Hero && Alive(x + 1, y, visited))
                {
                    return true;
                }
            }
            if (y - 1 >= 0 && !visited[x, y - 1])
            {
                if (grid[x, y - 1].name == Brick.Name.Ground || grid[x, y - 1].name == Brick.Name.HeroSuper)
                {
                    return true;
                }
                else if (grid[x, y - 1].name == Brick.Name.Hero && Alive(x, y - 1, visited))
                {
                    return true;
                }
            }
            if (y + 1 < 6 && !visited[x, y + 1])
            {
                if (grid[x, y + 1].name == Brick.Name.Ground || grid[x, y + 1].name == Brick.Name.HeroSuper)
                {
                    return true;
                }
                else if (grid[x, y + 1].name == Brick.Name.Hero && Alive(x, y + 1, visited))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the cells in the 4-connected group sharing the name of (x, y), itself included.
        /// Example: Dragon1 at (0,0), (1,0) and (1,1) gives 3 from any of them. Ground cells count
        /// among themselves too, so callers check the name before trusting the count; the visited
        /// array must be new for each call.
        /// </summary>
        int TripleCheck(int x, int y, bool[,] visited, Direction direction = Direction.Center)
        {
            int count = 1;
            visited[x, y] = true;
            if (direction != Direction.Left && x - 1 >= 0 && !visited[x - 1, y] && grid[x - 1, y].name == grid[x, y].name)
            {
                count += TripleCheck(x - 1, y, visited, Direction.Right);
            }
            if (direction != Direction.Right && x + 1 < 6 && !visited[x + 1, y] && grid[x + 1, y].name == grid[x, y].name)
            {
                count += TripleCheck(x + 1, y, visited, Direction.Left);
            }
            if (direction != Direction.Up && y - 1 >= 0 && !visited[x, y - 1] && grid[x, y - 1].name == grid[x, y].name)
            {
                count += TripleCheck(x, y - 1, visited, Direction.Down);
            }
            if (direction != Direction.Down && y + 1 < 6 && !visited[x, y + 1] && grid[x, y + 1].name == grid[x, y].name)
            {
                count += TripleCheck(x, y + 1, visited, Direction.Up);
            }
            return count;
        }

        /// <summary>
        /// Merges the group found the same way as TripleCheck without checking its size, so callers
        /// test TripleCheck &gt;= 3 first. Neighbours are handled before the cell itself, so the
        /// starting cell keeps its name for every comparison. Every reached cell except the start
        /// becomes Ground; the start either upgrades and adds its new score or, for Dead1, is
        /// cleared to Ground with a mana fade and ManaForDead mana.
        /// </summary>
        void TripleMake(int x, int y, bool[,] visited, Direction direction = Direction.Center)
        {
            visited[x, y] = true;
            if (direction != Direction.Left && x - 1 >= 0 && !visited[x - 1, y] && grid[x - 1, y].name == grid[x, y].name)
            {
                TripleMake(x - 1, y, visited, Direction.Right );
            }
            if (direction != Direction.Right && x + 1 < 6 && !visited[x + 1, y] && grid[x + 1, y].name == grid[x, y].name)
            {
                TripleMake(x + 1, y, visited, Direction.Left );
            }
            if (direction != Direction.Up && y - 1 >= 0 && !visited[x, y - 1] && grid[x, y - 1].name == grid[x, y].name)
            {
                TripleMake(x , y - 1, visited, Direction.Down );
            }
            if (direction != Direction.Down && y + 1 < 6 && !visited[x, y + 1] && grid[x, y + 1].name == grid[x, y].name)
            {
                TripleMake(x , y + 1, visited, Direction.Up );
            }
            if (direction == Direction.Center)
            {
                if (grid[x, y].name == Brick.Name.Dead1)
                {
                    grid[x, y].Upgrade(Brick.Name.Ground, TextureForName(Brick.Name.Ground));
                    grid[x, y].Fade(T80Mana);
                    dmana += Brick.ManaForDead;
                }
                else
                {
                    Brick.Name nextname = Brick.NameToUpgrade(grid[x, y].name, Brick.IsUpgradableDragon(grid[x, y].name));
                    grid[x, y].Upgrade(nextname, TextureForName(nextname));
                    dscore += grid[x, y].score;
                }
            }
            else
            {
                grid[x, y].Upgrade(Brick.Name.Ground, TextureForName(Brick.Name.Ground));
            }
        }

        /// <summary>
        /// Top-left draw position of cell (x, y): 80 pixels per column, rows starting at y = 180;
        /// e.g. (5, 5) gives (400, 580).
        /// </summary>
        Vector2 VectorForGrid(int x, int y)
        {
            return new Vector2(GridWidth * x, GridWidth * y + 180);
        }

        /// <summary>
        /// Any name without a case, Ground included, draws with the ground texture.
        /// </summary>
        Texture2D TextureForName(Brick.Name name)
        {
            switch (name)
            {
                case Brick.Name.Anything: return T80Anything;
                case Brick.Name.Dead0: return T80Dead0;
                case Brick.Name.Dead1: return T80Dead1;
                case Brick.Name.Dragon0: return T80Dragon0;
                case Brick.Name.Dragon1: return T80Dragon1;
                case Brick.Name.Dragon2: return T80Dragon2;
                case Brick.Name.Dragon3: return T80Dragon3;
                case Brick.Name.Dragon4: return T80Dragon4;
                case Brick.Name.Dragon5: return T80Dragon5;
                case Brick.Name.Dragon6: return T80Dragon6;
                case Brick.Name.Dragon7: return T80Dragon7;
                case Brick.Name.Dragon8: return T80Dragon8;
                case Brick.Name.Flash: return T80Flash;
                case Brick.Name.Hero: return T80Hero;
                case Brick.Name.HeroSuper: return T80HeroSuper;
                default: return T80Ground;
            }
        }

        /// <summary>
        /// Plays at 0.4 volume with lowered pitch, and only when the sound setting is on.
        /// </summary>
        void Play(SoundEffect effect)
        {
            if (sound)
            {
                effect.Play(0.4f, -0.3f, 0.0f);
            }
        }

        /// <summary>
        /// The ad control is rendered to its texture before the sprite batch begins, and that
        /// texture is drawn last so it covers the page's top-left corner.
        /// </summary>
        void OnDraw(object sender, GameTimerEventArgs e)
        {
            SharedGraphicsDeviceManager.Current.GraphicsDevice.Clear(Color.CornflowerBlue);
            if (advertisementon)
            {
                elementRenderer.Render();
            }

            spriteBatch.Begin();
            // During play the pending brick and both slots are shown; after game over the final
            // score replaces them, centred on V2ScoreOver by an origin of half its width.
            if (!over)
            {
                spriteBatch.Draw(TBackground, Vector2.Zero, Color.White);
                next.Draw(spriteBatch);
                skip.Draw(spriteBatch);
                skip2.Draw(spriteBatch);
            }
            else
            {
                spriteBatch.Draw(TBackgroundOver, Vector2.Zero, Color.White);
                string text = score.ToString();
                Vector2 size = FScore.MeasureString(text);
                spriteBatch.DrawString(FScore, text, V2ScoreOver, Color.White, 0, new Vector2(size.X / 2, 0), 1, SpriteEffects.None, 0);
            }
            // Rows go top to bottom, and within a row bricks with negative DrawOrder go first,
            // then zero, then positive, so later sprites paint over earlier ones where they
            // overlap.
            for (int j = 0; j < 6; j++)
            {
                for (int i = 0; i < 6; i++)
                {
                    if (grid[i, j].DrawOrder() < 0)
                    {
                        grid[i, j].Draw(spriteBatch);
                    }
                }
                for (int i = 0; i < 6; i++)
                {
                    if (grid[i, j].DrawOrder() == 0)
                    {
                        grid[i, j].Draw(spriteBatch);
                    }
                }
                for (int i = 0; i < 6; i++)
                {
                    if (grid[i, j].DrawOrder() > 0)
                    {
                        grid[i, j].Draw(spriteBatch);
                    }
                }
            }
            // Totals with the latest gesture's delta, e.g. "1200 (+35)".
            spriteBatch.DrawString(FScore, NumberWithDelta(score, dscore), V2Score, Color.White);
            spriteBatch.DrawString(FScore, NumberWithDelta(mana, dmana), V2Mana, Color.White);
            ball.Draw(spriteBatch);
            // The foreground goes over the board and text; the finger highlight is drawn after it
            // so it stays visible.
            spriteBatch.Draw(TForeground, Vector2.Zero, Color.White);
            if (finger != null)
            {
                finger.Draw(spriteBatch);
            }
            if (advertisementon)
            {
                spriteBatch.Draw(elementRenderer.Texture, Vector2.Zero, Color.White);
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Builds e.g. "1200 (+35)" or "50 (-20)", where a negative delta brings its own sign. From
        /// 10000 in magnitude the delta is shown in whole thousands: 12500 gives "(+12K)" and
        /// -15000 gives "(-15K)". A zero delta shows the number alone.
        /// </summary>
        StringBuilder NumberWithDelta(int number, int d)
        {
            StringBuilder text = new StringBuilder();
            text.Append(number);
            if (d != 0)
            {
                if (d > 0)
                {
                    text.Append(" (+");
                }
                else
                {
                    text.Append(" (");
                }
                if (Math.Abs(d) < 10000) text.Append(d);
                else
                {
                    text.Append(d / 1000);
                    text.Append("K");
                }
                text.Append(")");
            }
            return text;
        }
    }

}
