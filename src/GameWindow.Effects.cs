/*
 * Draws the player and wild animals with their pose animations, short visual cues for game events,
 * chimney smoke, a turning tower beam, rain and full-screen flashes, and works out the layout of
 * the pop-up panels and the inventory slot grid. Almost every animation takes the time since a
 * recorded start (animationClock minus a timestamp), turns it into a 0..1 phase, shapes it with
 * Unit, EaseOut or Wave, and uses it to move, fade or rotate something. PlayerProp and BeastProp
 * turn sprites into Prop values, and DrawProp draws them, setting up a graphics transform only
 * when a prop is rotated, flipped or see-through. DrawWorldEffects goes through the effects cue
 * list, skips cues far off screen, and hands each event type to Ring, Scatter, FloatText or its
 * own drawer. SetOverlay is the one place that switches panels, and it clears drag, chest and
 * held-key state so none of it carries into the next panel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    internal sealed partial class GameWindow : Form
    {
        /// <summary>
        /// Returns how many pixels (0..202) the dialogue panel is pushed off screen. While open,
        /// size falls from 1 to 0 over 0.28 s, so the panel slides in; after closing, size rises
        /// from 0 to 1 over 0.24 s. Example: 0.14 s after opening, EaseOut(0.5) = 0.875, so size =
        /// 0.125 and the offset is 25 px.
        /// </summary>
        private int DialogueOffset()
        {
            float size = Game.IsDialogueOpen
                ? 1f - EaseOut((animationClock - dialogueOpenedAt) / 0.28f)
                : EaseOut((animationClock - dialogueClosedAt) / 0.24f);
            return (int)(size * 202);
        }

        /// <summary>
        /// One input does three jobs. With no dialogue it interacts. While a line is still typing,
        /// the first press only sets revealLine to show the whole line, so a second press is needed
        /// to advance.
        /// </summary>
        private void ContinueDialogue()
        {
            if (!Game.IsDialogueOpen)
            {
                Game.Interact();
            }
            else if (IsLineTyping)
            {
                revealLine = true;
            }
            else
            {
                Game.AdvanceDialogue();
            }
        }

        /// <summary>
        /// Clamps to [0,1], so every easing below pins times before the start or past the end to
        /// its endpoints.
        /// </summary>
        private static float Unit(float value) => Math.Max(0, Math.Min(1, value));

        /// <summary>
        /// Cubic ease-out, 1 - (1 - t)^3: moves fast at first and settles slowly. For example, t =
        /// 0.5 gives 0.875.
        /// </summary>
        private static float EaseOut(float value)
        {
            float inverted = 1 - Unit(value);
            return 1 - inverted * inverted * inverted;
        }

        /// <summary>
        /// Half a sine period: 0 at both ends and 1 at t = 0.5. It is used for go-and-return
        /// motions such as bounces and lunges.
        /// </summary>
        private static float Wave(float fraction) => (float)Math.Sin(Unit(fraction) * Math.PI);


        /// <summary>
        /// Chooses one pose in priority order: downed, swimming, wading, then on foot with an
        /// optional gesture. Every branch that passes a depth uses the unshifted position.Y, so
        /// bobs and lunges never change draw order.
        /// </summary>
        private Prop PlayerProp()
        {
            PointF position = Project(Game.Player);
            if (Game.Health <= 0)
            {
                // Over 0.46 s the downed sprite slides 11 px left and 2 px down while rotating to
                // -82 degrees.
                float fall = EaseOut((animationClock - downAt) / 0.46f);
                PointF fallen = new PointF(position.X - fall * 11, position.Y + fall * 2);
                return new Prop(fallen, PlayerSprite(0), null, 1, -82 * fall, false, position.Y);
            }
            if (Game.Swimming)
            {
                // While moving, frames 1..4 cycle eight times per second on animationClock; frame
                // 0 is the idle pose.
                int swimFrame = moving ? 1 + (int)(animationClock * 8) % 4 : 0;
                return new Prop(position, art.Swimmer[(int)facing, swimFrame]);
            }
            if (Game.Wading)
            {
                int wadeFrame = moving ? 1 + (int)(animationClock * 8) % 4 : 0;
                // While moving, the sprite bobs up to 1.2 px either way.
                float ripple = moving ? (float)Math.Sin(animationClock * 15f) * 1.2f : 0;
                // The wader sprite sits 7 px lower plus the ripple, while its depth stays at the
                // original position.Y.
                PointF boots = new PointF(position.X, position.Y + 7 + ripple);
                Bitmap wader = art.Wader(facing, wadeFrame, Game.Equipped(Item.RainCape), Game.Equipped(Item.TrailBoots));
                return new Prop(boots, wader, null, 1, 0, false, position.Y);
            }
            // A gesture stays active only while its age is below what Duration returns for the
            // current gesture.
            float age = animationClock - gestureAt;
            bool active = age < Duration(gesture);
            // The walk frame follows walkDistance rather than time, so steps match the ground
            // covered: the frame changes every 1/2.4 distance units and cycles through 1..4.
            int frame = moving ? 1 + (int)(walkDistance * 2.4f) % 4 : 0;
            float offsetX = 0, angle = 0;
            // |sin| gives a bounce between 0 and 1 px that repeats twice per sine period of
            // walking distance.
            float offsetY = moving ? (float)Math.Abs(Math.Sin(walkDistance * 5.5f)) : 0;
            if (active && gesture == GameEventType.HarvestSwing)
            {
                // Over 0.32 s the body tilts up to 11 degrees toward the side of gestureVector.X
                // and shifts 4 px times that component, then returns.
                float amount = Wave(age / 0.32f);
                angle = gestureVector.X < 0 ? -11 * amount : 11 * amount;
                offsetX = amount * gestureVector.X * 4;
                frame = 1;
            }
            else if (active && (gesture == GameEventType.ConstructionPlaced || gesture == GameEventType.FireFed))
            {
                // Construction and fire-feeding lift the sprite up to 9 px over 0.36 s and use
                // frame 2.
                offsetY -= 9 * Wave(age / 0.36f);
                frame = 2;
            }
            else if (active && gesture == GameEventType.PlayerHit)
            {
                // A hit peaks at 0.23 s: the sprite is pushed 14 px along the hit's X, moved 5 px
                // along its Y, lifted 7 px and tilted 14 degrees, then returns.
                float amount = Wave(age / 0.46f);
                offsetX = 14 * amount * gestureVector.X;
                offsetY = 5 * amount * gestureVector.Y - 7 * amount;
                angle = 14 * amount;
            }
            PointF screen = new PointF(position.X + offsetX, position.Y + offsetY);
            return new Prop(screen, PlayerSprite(frame), null, 1, angle, false, position.Y);
        }

        /// <summary>
        /// The sprite depends on facing, the frame, and whether the rain cape and trail boots are
        /// equipped.
        /// </summary>
        private Bitmap PlayerSprite(int frame) =>
            art.Scout(facing, frame, Game.Equipped(Item.RainCape),
                Game.Equipped(Item.TrailBoots));

        /// <summary>
        /// Draws an attack as a lunge. During Windup, phase eases from 0 to 1 as Windup counts down
        /// from 0.22. During Recovery, phase falls linearly as Recovery shrinks through 0.24. At
        /// full phase the beast moves 22 px along the screen X of its direction, 11 px along the Y,
        /// and 9 px up. Depth is taken before this shift.
        /// </summary>
        private Prop BeastProp(SurvivalGame.Beast beast)
        {
            PointF position = Project(beast.Position);
            float depth = position.Y;
            PointF screenDirection = ScreenDirection(beast.Direction);
            bool attacking = beast.Windup > 0 || beast.Recovery > 0;
            // An attack uses frame 3. Walking alternates frames 1 and 2 every 1/2.5 distance
            // units.
            int frame = attacking ? 3 : beast.Moving ? 1 + (int)(beast.WalkDistance * 2.5f) % 2 : 0;
            if (attacking)
            {
                float phase = beast.Windup > 0 ? EaseOut((0.22f - beast.Windup) / 0.22f)
                    : Unit(beast.Recovery / 0.24f);
                position.X += screenDirection.X * phase * 22;
                position.Y += screenDirection.Y * phase * 11 - phase * 9;
            }
            // Opacity fades in over the first 0.55 s of the beast's age. The sprite is mirrored
            // only when it faces clearly left (X < -0.01), so tiny direction values do not flip
            // it.
            return new Prop(position, art.Beast(frame), null, EaseOut(beast.Age / 0.55f),
                0, screenDirection.X < -0.01f, depth);
        }

        /// <summary>
        /// Scans the cues newest first and, for the first ConstructionPlaced cue on this cell,
        /// drops the piece from 38 px above over 0.28 s and then bounces it up to 5 px between 0.28
        /// and 0.45 s. Example: at age 0.14 s, fall = 0.125 (4.75 px up) and impact is still 0.
        /// With no matching cue, screen is returned unchanged.
        /// </summary>
        private PointF AnimatePlacement(Point cell, PointF screen)
        {
            for (int index = effects.Count - 1; index >= 0; index--)
            {
                Cue cue = effects[index];
                if (cue.Event.Type != GameEventType.ConstructionPlaced ||
                    World.Cell(cue.Event.Position) != cell)
                {
                    continue;
                }
                float age = animationClock - cue.Started;
                float fall = 1 - EaseOut(age / 0.28f);
                float impact = Wave((age - 0.28f) / 0.17f);
                return new PointF(screen.X, screen.Y - 38 * fall - 5 * impact);
            }
            return screen;
        }

        /// <summary>
        /// The color matrix scales RGB by (1 - alpha) and adds alpha times a fixed color in the
        /// translation row. At alpha 0 colors are unchanged; at alpha 1 every pixel becomes that
        /// color. Matrix33 multiplies the sprite's own alpha by opacity. Entries not set keep the
        /// identity values the parameterless ColorMatrix starts with. The caller disposes the
        /// result.
        /// </summary>
        private static ImageAttributes SpriteTint(float alpha, float opacity)
        {
            ImageAttributes attributes = new ImageAttributes();
            attributes.SetColorMatrix(new ColorMatrix
            {
                Matrix00 = 1 - alpha,
                Matrix11 = 1 - alpha,
                Matrix22 = 1 - alpha,
                Matrix33 = opacity,
                Matrix40 = alpha * 15f / 255,
                Matrix41 = alpha * 23f / 255,
                Matrix42 = alpha * 54f / 255
            });
            return attributes;
        }

        /// <summary>
        /// Props with opacity at or below zero are skipped. Opaque props that are not rotated or
        /// flipped take the quick path and are drawn straight at their bounds.
        /// </summary>
        private static void DrawProp(Graphics graphics, Prop prop, ImageAttributes tint = null,
            float nightAlpha = 0)
        {
            if (prop.Opacity <= 0)
            {
                return;
            }
            RectangleF destination = SpriteBounds(prop.Screen, prop.Sprite);
            if (prop.Angle == 0 && !prop.Flip && prop.Opacity >= 1)
            {
                if (tint == null)
                {
                    graphics.DrawImage(prop.Sprite, destination);
                }
                else
                {
                    graphics.DrawImage(prop.Sprite, Rectangle.Round(destination),
                        0, 0, prop.Sprite.Width, prop.Sprite.Height,
                        GraphicsUnit.Pixel, tint);
                }
                return;
            }
            // Save and Restore bracket the transform so later drawing is not rotated or mirrored.
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform(prop.Screen.X, prop.Screen.Y);
            if (prop.Angle != 0)
            {
                graphics.RotateTransform(prop.Angle);
            }
            if (prop.Flip)
            {
                graphics.ScaleTransform(-1, 1);
            }
            // The bounds are shifted into local coordinates so the prop's screen point sits at the
            // origin, which makes rotation and mirroring pivot on that point.
            destination.Offset(-prop.Screen.X, -prop.Screen.Y);
            if (prop.Opacity >= 1 && tint == null)
            {
                graphics.DrawImage(prop.Sprite, destination);
            }
            else
            {
                // For a see-through prop, a new attribute set built from nightAlpha and the
                // clamped opacity is used in place of tint, and the using block disposes only that
                // new set. A tint passed in is used only for opaque props.
                using (ImageAttributes attributes = prop.Opacity < 1
                    ? SpriteTint(nightAlpha, Unit(prop.Opacity)) : null)
                {
                    graphics.DrawImage(prop.Sprite, Rectangle.Round(destination),
                        0, 0, prop.Sprite.Width, prop.Sprite.Height,
                        GraphicsUnit.Pixel, attributes ?? tint);
                }
            }
            graphics.Restore(state);
        }
        /// <summary>
        /// Smoke is drawn first so event cues appear on top. Each cue's progress is its elapsed
        /// time divided by its Duration, clamped to 0..1.
        /// </summary>
        private void DrawWorldEffects(Graphics graphics)
        {
            DrawHouseSmoke(graphics);
            foreach (Cue cue in effects)
            {
                PointF point = Project(cue.Event.Position);
                // Cues are culled with 160 px and 130 px margins so rings and floating text that
                // reach beyond their anchor point are still drawn near the edges.
                if (point.X < -160 || point.X > ClientSize.Width + 160 ||
                    point.Y < -130 || point.Y > ClientSize.Height + 130)
                {
                    continue;
                }
                float progress = Unit((animationClock - cue.Started) / cue.Duration);
                // Each event type picks a color and a maximum radius. Many types share the same
                // Ring and Scatter calls and differ only in these values.
                switch (cue.Event.Type)
                {
                    case GameEventType.RevolverFired:
                        DrawRevolverEffect(graphics, cue.Event, progress);
                        break;
                    case GameEventType.HarvestSwing:
                        DrawSwing(graphics, point, ScreenDirection(cue.Event.Direction), progress);
                        break;
                    case GameEventType.TreeChopped:
                        DrawTreeFall(graphics, point, cue, progress);
                        break;
                    case GameEventType.ConstructionPlaced:
                        Ring(graphics, point, progress, 0xf0bf72, 45);
                        Scatter(graphics, point, progress, 0xd6a875, 10, 42);
                        break;
                    case GameEventType.HarvestMissed:
                    case GameEventType.ConstructionRejected:
                    case GameEventType.FeedRejected:
                        Ring(graphics, point, progress, 0xe59a83, 28);
                        // Draws a cross of two 10 px diagonals above the point, fading with the
                        // ring.
                        using (Pen pen = new Pen(Faded(0xe59a83, 1 - progress), 2))
                        {
                            graphics.DrawLine(pen, point.X - 5, point.Y - 12,
                                point.X + 5, point.Y - 2);
                            graphics.DrawLine(pen, point.X + 5, point.Y - 12,
                                point.X - 5, point.Y - 2);
                        }
                        break;
                    case GameEventType.DialogueOpened:
                    case GameEventType.QuestAccepted:
                    case GameEventType.QuestWaiting:
                    case GameEventType.DawnReached:
                    case GameEventType.VillageDiscovered:
                    case GameEventType.CampEstablished:
                        Ring(graphics, point, progress, 0xf8d38b, 39);
                        break;
                    case GameEventType.QuestCompleted:
                    case GameEventType.RewardReceived:
                    case GameEventType.HouseService:
                        Ring(graphics, point, progress, 0xffe09e, 57);
                        Scatter(graphics, point, progress, 0xffd27b, 20, 58);
                        break;
                    case GameEventType.FireFed:
                        Ring(graphics, point, progress, 0xffbc63, 50);
                        Scatter(graphics, new PointF(point.X, point.Y - 14), progress,
                            0xffa54e, 16, 37);
                        // The label floats up from the fire and fades over the cue.
                        FloatText(graphics, point, "+ 燃料", 0xffd58c, progress);
                        break;
                    case GameEventType.FireOut:
                        Scatter(graphics, new PointF(point.X, point.Y - progress * 22),
                            progress, 0x9eaea2, 12, 30);
                        break;
                    case GameEventType.BeastRepelled:
                        Ring(graphics, point, progress, 0xeab379, 24);
                        Scatter(graphics, point, progress, 0xd9a474, 7, 22);
                        break;
                    case GameEventType.CheckpointSaved:
                    case GameEventType.CheckpointLoaded:
                        Ring(graphics, point, progress, 0xbce3b2, 29);
                        break;
                    case GameEventType.CheckpointFailed:
                    case GameEventType.InventoryRejected:
                        Ring(graphics, point, progress, 0xe59a83, 28);
                        break;
                    case GameEventType.HerbUsed:
                        Ring(graphics, point, progress, 0xcbe3af, 35);
                        Scatter(graphics, point, progress, 0xb5d690, 10, 37);
                        break;
                    case GameEventType.ResourceGathered:
                        Scatter(graphics, point, progress, 0xd4cc9c, 10, 42);
                        FloatText(graphics, point, cue.Event.Text, 0xf9da92, progress);
                        break;
                    case GameEventType.TowerDiscovered:
                    case GameEventType.TowerRepaired:
                    case GameEventType.RopeCrafted:
                    case GameEventType.DeliveryFinished:
                    case GameEventType.RelicClue:
                    case GameEventType.TradeMade:
                    case GameEventType.GateChanged:
                    case GameEventType.StorageChanged:
                    case GameEventType.Equipped:
                    case GameEventType.RoadAction:
                    case GameEventType.FishingCaught:
                    case GameEventType.CoachAction:
                        Ring(graphics, point, progress, 0xffde9f, 56);
                        Scatter(graphics, point, progress, 0xffc280, 13, 47);
                        break;
                    case GameEventType.MealCooked:
                        Scatter(graphics, new PointF(point.X, point.Y - 20), progress,
                            0xfbe0ae, 14, 37);
                        break;
                    case GameEventType.TrackRead:
                        Ring(graphics, point, progress, 0xf2ce8f, 39);
                        break;
                    case GameEventType.BranchCrack:
                        Ring(graphics, point, progress, 0xd3c6aa, 49);
                        break;
                    case GameEventType.BeastAlerted:
                        FloatText(graphics, point, "!", 0xffb584, progress);
                        break;
                    case GameEventType.NoiseMade:
                        Ring(graphics, point, progress, 0xd3c6aa, 60);
                        break;
                    case GameEventType.QuestFailed:
                        Ring(graphics, point, progress, 0xc47a64, 39);
                        break;
                    case GameEventType.BeastSpawned:
                        Scatter(graphics, point, progress, 0x9a8eb9, 10, 39);
                        break;
                    case GameEventType.BeastDeparted:
                        // Draws a faded copy of beast frame 0 rising 8 px as it disappears. The
                        // null depth matches the other effect props drawn directly here.
                        DrawProp(graphics, new Prop(new PointF(point.X, point.Y - progress * 8),
                            art.Beast(0), null, 1 - progress, 0, false, null));
                        Scatter(graphics, point, progress, 0xb7a383, 10, 37);
                        break;
                    case GameEventType.BeastAttack:
                        Ring(graphics, point, progress, 0xe77d68, 36);
                        break;
                    case GameEventType.PlayerHit:
                        Scatter(graphics, point, progress, 0xf08368, 9, 41);
                        FloatText(graphics, point, "−15", 0xffb29d, progress);
                        break;
                    case GameEventType.PlayerDown:
                        Ring(graphics, point, progress, 0xcb826d, 54);
                        break;
                }
            }
            // The beam appears only when the tower is restored and its cell has ground. It turns
            // at 1.2 radians per second of PlayTime and spans ±0.14 rad. Its tip follows an
            // ellipse 117 px wide and 46 px tall around a point 119 px above the tower, and it is
            // brighter at night.
            if (Game.Lookout == TowerTask.Restored &&
                Game.Map.TryGround(VillageMap.Tower, out _))
            {
                PointF towerPoint = Project(World.Middle(VillageMap.Tower));
                float angle = Game.PlayTime * 1.2f;
                PointF glass = new PointF(towerPoint.X, towerPoint.Y - 119);
                using (SolidBrush beam = new SolidBrush(Faded(0xffce80,
                    Game.IsNight ? 0.21f : 0.11f)))
                {
                    graphics.FillEllipse(beam, glass.X - 12, glass.Y - 7, 24, 15f);
                    graphics.FillPolygon(beam, new[]
                    {
                        glass,
                        new PointF(glass.X + (float)Math.Cos(angle - 0.14f) * 117,
                            glass.Y + (float)Math.Sin(angle - 0.14f) * 46),
                        new PointF(glass.X + (float)Math.Cos(angle + 0.14f) * 117,
                            glass.Y + (float)Math.Sin(angle + 0.14f) * 46)
                    });
                }
            }
        }
        /// <summary>
        /// Houses are skipped if they are ruins, rest stops that are not ready, workshops outside
        /// hours 8 to 16, cells with no ground, or points off screen. Because &amp;&amp; binds
        /// tighter than ||, a rest stop is skipped only while RestReady is false.
        /// </summary>
        private void DrawHouseSmoke(Graphics graphics)
        {
            foreach (HouseSite site in VillageMap.Houses)
            {
                if (site.Role == HouseRole.Ruin ||
                    site.Role == HouseRole.RestStop && !Game.RestReady)
                {
                    continue;
                }
                bool workshop = site.Role == HouseRole.Textile || site.Role == HouseRole.Cannery;
                if (workshop && (Game.Hour < 8 || Game.Hour >= 17))
                {
                    continue;
                }
                Point cell = site.Cell;
                int id = site.Id;
                Terrain probe;
                if (!Game.Map.TryGround(cell, out probe))
                {
                    continue;
                }
                PointF point = Project(World.Middle(cell));
                if (point.X < -120 || point.X > ClientSize.Width + 120 || point.Y < -60 ||
                    point.Y > ClientSize.Height + 180)
                {
                    continue;
                }
                // Each house has three puffs, offset by a third of a cycle each. The cycle lasts
                // 1/0.42 ≈ 2.4 s, and the house Id shifts both the phase and the drift so chimneys
                // do not move in step. Over one cycle a puff grows from 6 to 24 px, rises 43 px,
                // sways sideways, and fades in and out through Wave.
                for (int index = 0; index < 3; index++)
                {
                    float phase = (animationClock * 0.42f + id * 0.19f + index / 3f) % 1;
                    float size = 6 + phase * 18;
                    float drift = (float)Math.Sin(phase * 5 + id) * (4 + phase * 10);
                    float x = point.X + (workshop ? 54 : 12) + drift + phase * 11;
                    // The chimney height follows the house sprite's height times two, so the smoke
                    // starts at the top of the drawn house.
                    float y = point.Y - (art.House((int)site.Role).Height - 3) * 2 -
                        phase * 43;
                    using (SolidBrush brush = new SolidBrush(Faded(0xd9c9ae,
                        Wave(phase) * (Game.IsNight ? 0.16f : 0.30f))))
                    {
                        graphics.FillEllipse(brush, x, y, size, size * 0.67f);
                    }
                }
            }
        }
        /// <summary>
        /// The blade angle sweeps from -1.6 to +1.0 radians, mirrored for swings to the left. The
        /// tip sits 27 px across and 26 px up from the hand along that angle. The trailing arc
        /// starts at 245 or 150 degrees and grows from 50 to 98 degrees. The handle and blade fade
        /// only to 35 percent opacity.
        /// </summary>
        private static void DrawSwing(Graphics graphics, PointF point,
            PointF direction, float progress)
        {
            float side = direction.X < 0 ? -1 : 1;
            float angle = (-1.6f + 2.6f * EaseOut(progress)) * side;
            PointF hand = new PointF(point.X + side * 13, point.Y - 33 + direction.Y * 3);
            PointF tip = new PointF(hand.X + (float)Math.Sin(angle) * 27,
                hand.Y - (float)Math.Cos(angle) * 26);
            using (Pen arc = new Pen(Faded(0xf5d4a2, Wave(progress) * 0.65f), 3))
            {
                graphics.DrawArc(arc, hand.X - 29, hand.Y - 29, 58, 42,
                    side > 0 ? 245 : 150, 50 + progress * 48);
            }
            using (Pen handle = new Pen(Faded(0xb48754, 1 - progress * 0.65f), 3))
            {
                graphics.DrawLine(handle, hand, tip);
            }
            using (SolidBrush edge = new SolidBrush(Faded(0xd8d4c4, 1 - progress * 0.65f)))
            {
                graphics.FillRectangle(edge, tip.X - 4, tip.Y - 5, 9, 7);
            }
        }

        /// <summary>
        /// During the first 17 percent of progress the trunk shakes up to 7 px, with the shake
        /// dying away. From 9 to 67 percent it tips over to 81 degrees toward the side of the chop
        /// direction. In the last 34 percent it fades out.
        /// </summary>
        private void DrawTreeFall(Graphics graphics, PointF point, Cue cue, float progress)
        {
            float hinge = Unit((progress - 0.09f) / 0.58f);
            PointF direction = ScreenDirection(cue.Event.Direction);
            float fall = direction.X < 0 ? -1 : 1;
            float shake = progress < 0.17f ? (float)Math.Sin(progress * 80) * 7 *
                (1 - progress / 0.17f) : 0;
            float opacity = 1 - EaseOut((progress - 0.66f) / 0.34f);
            DrawProp(graphics, new Prop(new PointF(point.X + shake, point.Y),
                art.Tree, null, opacity, fall * EaseOut(hinge) * 81, false, null));
            Scatter(graphics, point, progress, 0xd4a977, 12, 50);
            FloatText(graphics, point, "+5 木材", 0xf9da92, progress);
        }
        /// <summary>
        /// The radius grows from 7 to 7 + maxRadius. The ellipse's height is 0.43 times its width
        /// so it lies flat like a ground ring, and it fades linearly as progress rises.
        /// </summary>
        private static void Ring(Graphics graphics, PointF point, float progress,
            int color, float maxRadius)
        {
            float radius = 7 + maxRadius * EaseOut(progress);
            using (Pen pen = new Pen(Faded(color, 1 - progress), 2))
            {
                graphics.DrawEllipse(pen, point.X - radius, point.Y - radius * 0.43f,
                    radius * 2, radius * 0.86f);
            }
        }

        /// <summary>
        /// Particles are spaced by the golden angle (about 137.5 degrees) so any count spreads
        /// evenly. Each particle's distance cycles through five bands from 0.48 to 1.0 of the
        /// radius, its vertical spread is squashed to 0.55, and the whole burst lifts up to 14 px
        /// at mid-progress.
        /// </summary>
        private static void Scatter(Graphics graphics, PointF point, float progress, int color,
            int count, float maxRadius)
        {
            using (SolidBrush brush = new SolidBrush(Faded(color, 1 - progress)))
            {
                float radius = 8 + maxRadius * EaseOut(progress);
                for (int index = 0; index < count; index++)
                {
                    double angle = index * 2.39996;
                    float spread = 0.48f + (index % 5) * 0.13f;
                    float x = point.X + (float)Math.Cos(angle) * radius * spread;
                    float y = point.Y + (float)Math.Sin(angle) * radius * spread * 0.55f -
                        14 * Wave(progress);
                    graphics.FillRectangle(brush, x, y, 2 + index % 3, 3);
                }
            }
        }

        /// <summary>
        /// The text rises 37 px over the cue. It stays fully opaque until progress 0.55, then fades
        /// to nothing by 1.0.
        /// </summary>
        private void FloatText(Graphics graphics, PointF point, string text, int color,
            float progress)
        {
            using (SolidBrush brush = new SolidBrush(Faded(color, 1 - Unit((progress - 0.55f) / 0.45f))))
            {
                graphics.DrawString(text, labelFont, brush, point.X + 6, point.Y - 30 - progress * 37);
            }
        }

        /// <summary>
        /// These layers are drawn in order: a hurt wash that fades from 0.2 alpha over 0.42 s, a
        /// banner, and then a scene-start fade. The fade comes last so it also covers the banner.
        /// </summary>
        private void DrawScreenEffects(Graphics graphics)
        {
            float hurt = animationClock - hurtAt;
            if (hurt < 0.42f)
            {
                using (SolidBrush wash = new SolidBrush(Faded(0xbc412c,
                    (1 - hurt / 0.42f) * 0.2f)))
                {
                    graphics.FillRectangle(wash, ClientRectangle);
                }
            }
            float banner = animationClock - bannerAt;
            // Negative elapsed time is ignored. The banner fades in over 0.27 s, holds, and fades
            // out between 2.3 s and 2.8 s.
            if (banner >= 0 && banner < 2.8f)
            {
                float alpha = EaseOut(banner / 0.27f) *
                    (1 - Unit((banner - 2.3f) / 0.5f));
                // The banner is at least 225 px wide, or the text width plus 46 px padding if that
                // is larger. Over 0.3 s it slides down from 19 px above its resting y of 87.
                int width = Math.Max(225, (int)graphics.MeasureString(bannerText, bodyFont).Width + 46);
                int x = (ClientSize.Width - width) / 2;
                int y = 87 - (int)((1 - EaseOut(banner / 0.3f)) * 19);
                using (SolidBrush panel = new SolidBrush(Faded(0x332722, alpha * 0.92f)))
                {
                    graphics.FillRectangle(panel, x, y, width, 43);
                }
                using (SolidBrush text = new SolidBrush(Faded(bannerColor, alpha)))
                {
                    graphics.DrawString(bannerText, bodyFont, text, x + 21, y + 7);
                }
            }
            // After a scene starts, the screen begins fully covered and clears with an ease-out
            // over 0.48 s.
            float scene = animationClock - sceneStartedAt;
            if (scene < 0.48f)
            {
                using (SolidBrush ink = new SolidBrush(Faded(0x191c1b,
                    1 - EaseOut(scene / 0.48f))))
                {
                    graphics.FillRectangle(ink, ClientRectangle);
                }
            }
        }

        /// <summary>
        /// Opacity is clamped to 0..1 and scaled to 0..255, and the RGB comes from Artwork.ColorOf.
        /// </summary>
        private static Color Faded(int color, float opacity) => Color.FromArgb(
            (int)(Unit(opacity) * 255), Artwork.ColorOf(color));

        /// <summary>
        /// A downpour uses more streaks, thicker and more opaque, and a stronger tint than other
        /// non-clear weather.
        /// </summary>
        private void DrawRain(Graphics graphics)
        {
            if (Game.Sky == Weather.Clear)
            {
                return;
            }
            bool downpour = Game.Sky == Weather.Downpour;
            using (SolidBrush wash = new SolidBrush(Faded(0x33495a,
                downpour ? 0.17f : 0.08f)))
            {
                graphics.FillRectangle(wash, ClientRectangle);
            }
            using (Pen pen = new Pen(Faded(0xc4dae0,
                downpour ? 0.42f : 0.25f), downpour ? 1.4f : 1))
            {
                int count = downpour ? 105 : 49;
                for (int index = 0; index < count; index++)
                {
                    // Each streak's seed comes from hashing its index with the day, so the pattern
                    // stays the same all day and changes between days.
                    int seed = World.Hash(index, Game.Day + 413);
                    // Each streak falls at 330 px/s plus its seed mod 140 px/s and wraps to the
                    // top at the client height. Its horizontal position drifts 0.24 px per px
                    // fallen and also wraps. It is drawn as a slanted line ending at (left, top).
                    float top = (seed % ClientSize.Height + Game.PlayTime *
                        (330 + seed % 140)) % ClientSize.Height;
                    float left = (seed % ClientSize.Width + top * 0.24f) %
                        ClientSize.Width;
                    graphics.DrawLine(pen, left - 7, top - 19, left, top);
                }
            }
        }

        private int MapHeight => southAtlas ? 130 : 56;

        /// <summary>
        /// Sends the pan position either to southAtlasOrigin or to the game's AtlasOrigin, so each
        /// map keeps its own pan.
        /// </summary>
        private PointF AtlasPosition
        {
            get { return southAtlas ? southAtlasOrigin : Game.AtlasOrigin; }
            set
            {
                if (southAtlas)
                {
                    southAtlasOrigin = value;
                }
                else
                {
                    Game.AtlasOrigin = value;
                }
            }
        }

        /// <summary>
        /// Has no effect while dialogue is open. Asking for the overlay that is already showing
        /// closes it.
        /// </summary>
        private void ToggleOverlay(Overlay requested)
        {
            if (Game.IsDialogueOpen)
            {
                return;
            }
            SetOverlay(overlay == requested ? Overlay.None : requested);
        }

        /// <summary>
        /// The casino hand is left whenever the Activities panel is replaced, or kept open while
        /// the activity is not casino cards. Opening any panel cancels a pending placement.
        /// </summary>
        private void SetOverlay(Overlay mode)
        {
            if (overlay == Overlay.Activities &&
                (mode != Overlay.Activities || Game.Activity != ActivityKind.CasinoCards))
            {
                Game.LeaveCasinoHand();
            }
            if (mode != Overlay.None)
            {
                Game?.CancelPlacement();
            }
            overlay = mode;
            southAtlas = false;
            // Switching to any panel other than Chest clears every open-chest flag.
            if (mode != Overlay.Chest && Game != null)
            {
                Game.OpenChestCell = null;
                Game.RestChestOpen = false;
                Game.LodgeChestOpen = false;
            }
            overlayOpenedAt = animationClock;
            draggedSlot = -1;
            mapDragging = false;
            // Dragging, map panning and the pack notice are reset, and the four direction keys are
            // removed from the held set, so no held state from before the switch stays recorded.
            packNotice = "";
            keys.Remove(controls[Control.Up]);
            keys.Remove(controls[Control.Down]);
            keys.Remove(controls[Control.Left]);
            keys.Remove(controls[Control.Right]);
            if (mode == Overlay.Map)
            {
                // The cached map texture is disposed each time the map opens, so the map is drawn
                // fresh.
                mapTexture?.Dispose();
                mapTexture = null;
            }
            if (mode == Overlay.Journal)
            {
                journalPage = 0;
            }
        }

        /// <summary>
        /// The panel is 786 px wide (470 px for the south atlas) and 466 px tall, shrunk to fit the
        /// client with margins. It is centered, and over 0.2 s it slides up the last 10 px.
        /// Example: in a 1000×600 client, the frame is at (107, 67) once the slide ends.
        /// </summary>
        private Rectangle OverlayFrame()
        {
            int width = Math.Min(southAtlas ? 470 : 786, ClientSize.Width - 52);
            int height = Math.Min(466, ClientSize.Height - 54);
            int slide = (int)((1 - EaseOut((animationClock - overlayOpenedAt) / 0.2f)) * 10);
            return new Rectangle((ClientSize.Width - width) / 2,
                (ClientSize.Height - height) / 2 + slide, width, height);
        }

        /// <summary>
        /// The close button sits in the top-right corner, 50 px in from the right edge.
        /// </summary>
        private static Rectangle OverlayClose(Rectangle frame) =>
            new Rectangle(frame.Right - 50, frame.Y + 13, 34, 32);

        private static Rectangle UseButton(Rectangle frame) =>
            new Rectangle(frame.Right - 183, frame.Bottom - 85, 155, 30);

        /// <summary>
        /// Slots form a 4-column grid with a 73 px pitch, starting 26 px in and 89 px down.
        /// Example: slot 5 is column 1, row 1, at frame offset (99, 162).
        /// </summary>
        private static Rectangle SlotRect(Rectangle frame, int slot) =>
            new Rectangle(frame.X + 26 + slot % 4 * 73, frame.Y + 89 + slot / 4 * 73,
                SlotSide, SlotSide);

        /// <summary>
        /// Tests slots 0..15 in order and returns the first slot whose rectangle contains the
        /// point, or -1 if none does.
        /// </summary>
        private int SlotAt(Rectangle frame, Point location)
        {
            for (int slot = 0; slot < Backpack.SlotCount; slot++)
            {
                if (SlotRect(frame, slot).Contains(location))
                {
                    return slot;
                }
            }
            return -1;
        }
    }
}
