/*
 * Models one game tile: its kind, the score and mana that follow from the kind, textures, a
 * position, and a one-shot animation state. Static helpers pick a weighted random kind for a new
 * tile and step kinds along the Dragon and Dead chains. Instance methods such as Move, Tele,
 * Upgrade and Rotate only set a target and a mode. Draw, called once per frame, both renders the
 * tile and advances the active animation, falling back to Default when it ends. Flash and Fade are
 * overlays drawn on top, independent of the mode, so animation length is counted in Draw calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Bye_Bye_Heroes
{
    public class Brick
    {
        public enum Name
        {
            /// <summary>
            /// Dragon0 to Dragon8 and Dead0 to Dead1 are the two chains the upgrade and downgrade
            /// helpers walk; Ground is what those helpers return for kinds outside a chain, and the
            /// start point for climbing back in.
            /// </summary>
            Anything = 0, Dead0,
            Dead1, Dragon0, Dragon1, Dragon2, Dragon3, Dragon4, Dragon5, Dragon6, Dragon7, 
            Dragon8, Flash, Hero, HeroSuper, Ground,
        }
        
        /// <summary>
        /// Every mode except Default is a finite animation that Draw advances and then resets to
        /// Default.
        /// </summary>
        private enum Mode { Default, Appear, Move, MoveKill, Tele, Upgrade, Rotate }
        
        /// <summary>
        /// One shared generator, so calls made in quick succession are not reseeded with the same
        /// seed.
        /// </summary>
        private static Random random = new Random();
        
        public static Brick.Name Next(int step)
        {
            // x is uniform over 0 to 999, so each unit of x is 0.1%.
            int x = random.Next(1000);

            // Early overrides: before step 50 the x < 165 band that would give HeroSuper or Hero
            // yields Dragon0. Before step 200 only the HeroSuper band does. For example, step 30
            // and x = 100 gives Dragon0, step 100 and x = 100 gives Hero, and step 300 and x = 10
            // gives HeroSuper.
            if (step < 50 && x < 165) {
                return Brick.Name.Dragon0;
            } else if (step < 200 && x < 15) {
                return Brick.Name.Dragon0;
            } else if (x < 15) {
                return Brick.Name.HeroSuper; // 1.5%
            } else if (x < 165) {
                return Brick.Name.Hero; // 15.0%
            } else if (x < 190) {
                return Brick.Name.Flash; // 2.5%
            } else if (x < 215) {
                return Brick.Name.Anything; // 2.5%
            } else if (x < 223) { // 0.8%
                return Brick.Name.Dragon3;
            } else if (x < 243) { // 2.0%
                return Brick.Name.Dragon2;
            } else if (x < 493) { // 25%
                return Brick.Name.Dragon1;
            } else {
                // x from 493 to 999, that is 507 of 1000 values, about 50.7%.
                return Brick.Name.Dragon0;
            }
        }
        
        /// <summary>
        /// Dragon8 is left out because NameToUpgradeDragon has nothing above it; every non-Dragon
        /// kind is false.
        /// </summary>
        public static bool IsUpgradableDragon(Brick.Name name)
        {
            switch (name) {
            case Brick.Name.Dragon0:
            case Brick.Name.Dragon1:
            case Brick.Name.Dragon2:
            case Brick.Name.Dragon3:
            case Brick.Name.Dragon4:
            case Brick.Name.Dragon5:
            case Brick.Name.Dragon6:
            case Brick.Name.Dragon7:
                return true;
            default:
                return false;
            }
        }
        
        public static bool IsUpgradableDead(Brick.Name name)
        {
            switch (name) {
            case Brick.Name.Dead0:
            case Brick.Name.Dead1:
                return true;
            default:
                return false;
            }
        }
        
        /// <summary>
        /// The flag chooses which chain to climb; a kind that is not in that chain comes back as
        /// Ground.
        /// </summary>
        public static Brick.Name NameToUpgrade(Brick.Name name, bool UpgradableDragon)
        {
            if (UpgradableDragon) {
                return NameToUpgradeDragon(name);
            } else {
                return NameToUpgradeDead(name);
            }
        }

        /// <summary>
        /// Ground enters the chain at Dragon0; Dragon8, Dead kinds, heroes and the rest all map to
        /// Ground.
        /// </summary>
        private static Brick.Name NameToUpgradeDragon(Brick.Name name)
        {
            switch (name) {
            case Brick.Name.Dragon0:
                return Brick.Name.Dragon1;
            case Brick.Name.Dragon1:
                return Brick.Name.Dragon2;
            case Brick.Name.Dragon2:
                return Brick.Name.Dragon3;
            case Brick.Name.Dragon3:
                return Brick.Name.Dragon4;
            case Brick.Name.Dragon4:
                return Brick.Name.Dragon5;
            case Brick.Name.Dragon5:
                return Brick.Name.Dragon6;
            case Brick.Name.Dragon6:
                return Brick.Name.Dragon7;
            case Brick.Name.Dragon7:
                return Brick.Name.Dragon8;
            case Brick.Name.Ground:
                return Brick.Name.Dragon0;
            default:
                return Brick.Name.Ground;
            }
        }

        /// <summary>
        /// Ground becomes Dead0 and Dead0 becomes Dead1; Dead1 and every other kind map to Ground.
        /// </summary>
        private static Brick.Name NameToUpgradeDead(Brick.Name name)
        {
            switch (name) {
            case Brick.Name.Dead0:
                return Brick.Name.Dead1;
            case Brick.Name.Ground:
                return Brick.Name.Dead0;
            default:
                return Brick.Name.Ground;
            }
        }
        
        /// <summary>
        /// One step back down either chain; Dragon0, Dead0 and all non-chain kinds drop to Ground.
        /// </summary>
        public static Brick.Name NameToDowngrade(Brick.Name name)
        {
            switch (name) {
            case Brick.Name.Dragon1:
                return Brick.Name.Dragon0;
            case Brick.Name.Dragon2:
                return Brick.Name.Dragon1;
            case Brick.Name.Dragon3:
                return Brick.Name.Dragon2;
            case Brick.Name.Dragon4:
                return Brick.Name.Dragon3;
            case Brick.Name.Dragon5:
                return Brick.Name.Dragon4;
            case Brick.Name.Dragon6:
                return Brick.Name.Dragon5;
            case Brick.Name.Dragon7:
                return Brick.Name.Dragon6;
            case Brick.Name.Dragon8:
                return Brick.Name.Dragon7;
            case Brick.Name.Dead1:
                return Brick.Name.Dead0;
            default:
                return Brick.Name.Ground;
            }
        }
        
        /// <summary>
        /// Dragon scores grow roughly fourfold per level (1, 4, 15, 60, 250, ...); heroes, Flash,
        /// Anything and Ground score 0.
        /// </summary>
        private static int ScoreFor(Brick.Name name)
        {
            switch (name) {
            case Brick.Name.Dead0:    return        10;
            case Brick.Name.Dead1:    return        40;
            case Brick.Name.Dragon0:  return         1;
            case Brick.Name.Dragon1:  return         4;
            case Brick.Name.Dragon2:  return        15;
            case Brick.Name.Dragon3:  return        60;
            case Brick.Name.Dragon4:  return       250;
            case Brick.Name.Dragon5:  return      1000;
            case Brick.Name.Dragon6:  return      4000;
            case Brick.Name.Dragon7:  return     15000;
            case Brick.Name.Dragon8:  return     60000;
            default:                  return 0;
            }
        }
        
        /// <summary>
        /// Only Dragon5 and above carry mana; every lower kind gives 0.
        /// </summary>
        private static int ManaFor(Brick.Name name)
        {
            switch (name) {
            case Brick.Name.Dragon5:  return   5;
            case Brick.Name.Dragon6:  return  20;
            case Brick.Name.Dragon7:  return  80;
            case Brick.Name.Dragon8:  return 400;
            default:                  return 0;
            }
        }
        
        public static int ManaForMagic = 50;

        public static int ManaForDead = 10;
        
        /// <summary>
        /// The setter does not refresh score or mana; Upgrade is the path that keeps all three
        /// consistent.
        /// </summary>
        public Brick.Name name { get; set; }
        
        public int score { get; set; }
        
        public int mana { get; set; }
        
        public Texture2D texture { get; set; }

        /// <summary>
        /// Drawn underneath during an Upgrade wipe (the previous look) and during MoveKill (the
        /// tile being overrun).
        /// </summary>
        public Texture2D oldtexture { get; set; }

        public Texture2D flashtexture { get; set; }
        
        public Texture2D fadetexture { get; set; }

        public Vector2 vector { get; set; }

        /// <summary>
        /// Target position for Move, MoveKill and Tele; set back to Vector2.Zero when a move
        /// arrives.
        /// </summary>
        private Vector2 newvector { get; set; }
        
        private Brick.Mode mode { get; set; }

        /// <summary>
        /// Grows from 0 to 1 during Appear; 1 otherwise.
        /// </summary>
        private float scale { get; set; }

        private float speed { get; set; }

        /// <summary>
        /// Wipe progress in pixels: 0 to 80 erases the old spot, 80 to 160 reveals the new one.
        /// </summary>
        private int tele { get; set; }

        /// <summary>
        /// Number of rows of the new texture revealed so far, 0 to 120 in steps of 10.
        /// </summary>
        private int upgrade { get; set; }

        private float angle { get; set; }

        private bool flashon { get; set; }

        /// <summary>
        /// Counter advanced by 20 per frame; the overlay height is derived from it with % 121.
        /// </summary>
        private int flash { get; set; }
        
        private bool fadeon { get; set; }

        /// <summary>
        /// Overlay scale driver, rising from 0 to about 1.99 in steps of 0.1.
        /// </summary>
        private float fade { get; set; }

        /// <summary>
        /// All overlay and previous-texture slots start as the main texture, so they hold a valid
        /// texture before Flash, Fade or Upgrade supply one. With appear set, the tile starts at
        /// scale 0 and grows in.
        /// </summary>
        public Brick(Brick.Name name, Vector2 vector, Texture2D texture,
                     bool appear = false)
        {
            this.name = name;
            this.score = ScoreFor(name);
            this.mana = ManaFor(name);
            this.texture = texture;
            this.oldtexture = texture;
            this.flashtexture = texture;
            this.fadetexture = texture;
            this.vector = vector;
            this.newvector = Vector2.Zero;
            mode = Mode.Default;

            scale = 1;
            if (appear) {
                mode = Mode.Appear;
                scale = 0;
            }
            speed = 0;
            tele = 0;
            upgrade = 0;
            
            angle = 0;

            flashon = false;
            flash = 0;
            
            fadeon = false;
            fade = 1;
        }

        /// <summary>
        /// Only records the target and the per-frame step; the position changes inside Draw, by
        /// speed pixels per axis each frame.
        /// </summary>
        public void Move(Vector2 vector, float speed = 5)
        {
            this.newvector = vector;
            this.speed = speed;
            mode = Mode.Move;
        }

        /// <summary>
        /// Move must run first because it sets mode to Move; the mode is then overridden. The
        /// default speed of 5 is used.
        /// </summary>
        public void MoveKill(Vector2 vector, Texture2D victim)
        {
            Move(vector);
            oldtexture = victim;
            mode = Mode.MoveKill;
        }

        /// <summary>
        /// Resetting tele restarts the wipe even if a teleport was already in progress.
        /// </summary>
        public void Tele(Vector2 vector)
        {
            newvector = vector;
            tele = 0;
            mode = Mode.Tele;
        }

        /// <summary>
        /// Asking for the current kind does nothing, with no animation and no score change.
        /// Otherwise the old texture is kept for the wipe.
        /// </summary>
        public void Upgrade(Brick.Name name, Texture2D texture)
        {
            if (this.name != name) {
                this.name = name;
                this.score = ScoreFor(name);
                this.mana = ManaFor(name);
                oldtexture = this.texture;
                this.texture = texture;
                upgrade = 0;
                mode = Mode.Upgrade;
            }
        }
        
        /// <summary>
        /// Restarts the overlay if it is already running; the current mode is not affected.
        /// </summary>
        public void Flash(Texture2D flashtexture)
        {
            this.flashtexture = flashtexture;
            flash = 0;
            flashon = true;
        }

        public void Fade(Texture2D fadetexture)
        {
            this.fadetexture = fadetexture;
            fade = 0;
            fadeon = true;
        }
        
        public void Rotate()
        {
            angle = 0;
            mode = Mode.Rotate;
        }
        
        /// <summary>
        /// Returns 1 for a move more than 2 px upward, -1 for one more than 2 px downward, and 0
        /// otherwise or when not moving. This lets a caller order drawing by vertical direction.
        /// </summary>
        public int DrawOrder()
        {
            switch(mode) {
            case Mode.Move:
            case Mode.MoveKill:
                if(newvector.Y - vector.Y < -2) {
                    return 1;
                } else if(newvector.Y - vector.Y > +2) {
                    return -1;
                } else {
                    return 0;
                }
            default:
                return 0;
            }
        }
        
        public void Draw(SpriteBatch spriteBatch)
        {
            if (mode == Mode.Appear) {
                spriteBatch.Draw(texture,vector,null,Color.White,
                                 0,Vector2.Zero,scale,SpriteEffects.None,0);
                // Ten frames reach about 1.0; the 0.95 threshold absorbs float drift. The origin
                // is Vector2.Zero, so the sprite grows from its top-left corner.
                scale += 0.1f;
                if (scale >= 0.95f) {
                    scale = 1;
                    mode = Mode.Default;
                }
            } else if (mode == Mode.Move || mode == Mode.MoveKill) {
                // Arrival means within 2 px on both axes; vector is left where it stopped rather
                // than set to the target.
                if (Math.Abs(newvector.X - vector.X) < 2 &&
                    Math.Abs(newvector.Y - vector.Y) < 2) {
                    newvector = Vector2.Zero;
                    mode = Mode.Default;
                } else {
                    float vx;
                    // Each axis moves independently, so a target off on both axes is approached
                    // diagonally.
                    if (Math.Abs(newvector.X - vector.X) < 2) {
                        vx = 0.00f;
                    } else if (newvector.X < vector.X) {
                        vx = -speed;
                    } else {
                        vx = +speed;
                    }
                    float vy;
                    if (Math.Abs(newvector.Y - vector.Y) < 2) {
                        vy = 0.00f;
                    } else if (newvector.Y < vector.Y) {
                        vy = -speed;
                    } else {
                        vy = +speed;
                    }
                    vector = new Vector2(vector.X + vx, vector.Y + vy);
                }
                // In MoveKill a clipped slice of the victim is drawn at the target, shrinking as
                // the mover closes in, and the mover is drawn over it.
                if (mode != Mode.MoveKill) {
                    spriteBatch.Draw(texture, vector, Color.White);
                } else if (newvector.X - vector.X > 2) {
                    // gap is the mover's offset within an 80 px column. For example, at X = 100
                    // gap is 20, and the victim is drawn from source x 20 with width 60.
                    int gap = (int)vector.X % 80;
                    spriteBatch.Draw(
                    oldtexture, new Vector2(newvector.X+gap, newvector.Y),
                    new Rectangle(gap, 0, 80-gap, 120), Color.White);
                    spriteBatch.Draw(texture, vector, Color.White);
                } else if (newvector.X - vector.X < -2) {
                    int gap = (int)vector.X % 80;
                    spriteBatch.Draw(
                    oldtexture, newvector,
                    new Rectangle(0, 0, gap, 120), Color.White);
                    spriteBatch.Draw(texture, vector, Color.White);
                } else if (newvector.Y - vector.Y < -2) {
                    // gap is measured in 80 px steps from y = 180. For example, moving up at Y =
                    // 335 gives gap 75, so the top 115 victim rows show; the slice shrinks toward
                    // 40 rows as gap nears 0.
                    int gap = ((int)vector.Y-180)%80;
                    spriteBatch.Draw(
                    oldtexture, newvector,
                    new Rectangle(0, 0, 80, 40+gap), Color.White);
                    spriteBatch.Draw(texture, vector, Color.White);
                } else if (newvector.Y - vector.Y > 2) {
                    int gap = ((int)vector.Y-180)%80;
                    spriteBatch.Draw(
                    oldtexture, new Vector2(newvector.X, newvector.Y+gap+40),
                    new Rectangle(0, gap+40, 80, 120-gap-40), Color.White);
                    spriteBatch.Draw(texture, vector, Color.White);
                } else {
                    spriteBatch.Draw(texture, vector, Color.White);
                }
            } else if (mode == Mode.Tele) {
                // Frames with tele 0 to 70 cut the sprite away from the left at the old spot; for
                // example, tele = 30 draws source x 30 with width 50 at X + 30. Frames with tele
                // 80 to 150 reveal it from the left at the target. After 16 frames the position
                // snaps to the target.
                if (tele < 80)
                {
                    spriteBatch.Draw(
                        texture, new Vector2(vector.X+tele,vector.Y),
                        new Rectangle(tele,0,80-tele,120),Color.White);
                    tele += 10;
                }
                else if (tele < 160)
                {
                    spriteBatch.Draw(
                        texture, newvector,new Rectangle(0,0,tele-80,120),
                        Color.White);
                    tele += 10;
                }
                else
                {
                    vector = newvector;
                    tele = 0;
                    mode = Mode.Default;
                    spriteBatch.Draw(texture,vector,Color.White);
                }
            } else if (mode == Mode.Upgrade) {
                // Old texture rows shrink from the bottom while new rows fill in from below. For
                // example, with upgrade = 30 old rows 0 to 89 show, and new rows 90 to 119 are
                // drawn at Y + 90. This takes 12 frames and then returns to Default.
                if (upgrade < 120) {
                    spriteBatch.Draw(oldtexture,vector,
                           new Rectangle(0,0,80,120-upgrade),Color.White);
                    spriteBatch.Draw(texture,
                           new Vector2(vector.X,vector.Y+120-upgrade),
                           new Rectangle(0,120-upgrade,80,upgrade),Color.White);
                    upgrade += 10;
                } else {
                    mode = Mode.Default;
                    upgrade = 0;
                    spriteBatch.Draw(texture,vector,Color.White);
                }
            } else if (mode == Mode.Rotate) {
                // The origin (40, 80) is added back to the position, so the sprite spins about
                // that point without shifting. At 0.3 rad per frame, 21 frames pass before angle
                // reaches about 6.28, one full turn.
                spriteBatch.Draw(texture,
                                 new Vector2(vector.X+40,vector.Y+80),null,
                                 Color.White, angle,new Vector2(40, 80),1, 
                                 SpriteEffects.None, 0);
                angle += 0.3f;
                if (angle >= 6.28f) {
                    angle = 0;
                    mode = Mode.Default;
                }
            } else {
                spriteBatch.Draw(texture,vector,Color.White);
            }
            if (flashon) {
                // Heights run 0, 20, ... 120 and then wrap through % 121 to 19, 39, 59, 79, 99,
                // giving 12 frames before the overlay turns off at 240.
                spriteBatch.Draw(flashtexture,vector,
                                 new Rectangle(0, 0, 80, flash%121), 
                                 Color.White);
                flash = flash+20;
                if (flash >= 240) {
                    flashon = false;
                    flash = 0;
                }
            }
            if (fadeon) {
                // The origin (40, 75) is offset back in, so scaling is centred there. Scale rises
                // with fade up to 1, then mirrors down as 1.99 - fade; for example, fade 1.3 gives
                // 0.69. The overlay stops after about 20 frames.
                spriteBatch.Draw(fadetexture, new Vector2(vector.X+40, vector.Y+75), 
                                 null, Color.White, 0,  new Vector2(40, 75), 
                                 (fade<=1.00)?fade:1.99f-fade, 
                                 SpriteEffects.None, 0);
                fade += 0.1f;
                if (fade >= 1.99f) {
                    fadeon = false;
                    fade = 0;
                }
            }
        }
    }
}
