/*
 * Tests the Teleport passive that can replace the Environment Suit. An air jump starts a
 * WeaveBlink state that moves the body along the aim and hides it, then sets an exit speed and
 * starts a cooldown. JumpOffGround and Teleport build the input sequence that these tests and
 * VisualTests reuse. TeleportButton selects the Teleport variant both on the loadout screen and
 * when spawning. Config options that change when the teleport fires are static, so they are set
 * and restored in finally blocks.
 */
using System.Linq;
using ElementalWeave.Content;
using ElementalWeave.Skills;
using RoR2;
using UnityEngine;
using Xunit;
using static ElementalWeave.Tests.CastTests;

namespace ElementalWeave.Tests
{
    public class TeleportTests
    {
        public TeleportTests() => Host.Boot();

        /// <summary>
        /// Path of the second button in the Passive row (Row4), the Teleport variant; Host.Spawn
        /// takes it to spawn with that choice.
        /// </summary>
        internal const string TeleportButton = "Row4/ButtonContainer/Button1";

        private static CharacterMotor Motor => Game.player.characterMotor;

        /// <summary>Jumps off the ground and runs until the body is in the air.</summary>
        private static void JumpOffGround()
        {
            // A ground tap jumps, and 0.2 s later the body must be airborne so that the next press
            // counts as an air press.
            Host.Tap(KeyCode.Space);
            Host.Run(0.2f);
            Assert.False(Motor.isGrounded);
        }

        /// <summary>Aims, jumps off the ground, then jumps again in the air: the teleport.</summary>
        internal static void Teleport(Vector3 aim)
        {
            Aim(aim);
            JumpOffGround();
            // The second Space, pressed in the air, is the one that starts the teleport.
            Host.Tap(KeyCode.Space);
        }

        [Fact]
        public void ThePassiveRowOffersTheSuitFirstAndTheTeleportBindsToItsSkill()
        {
            Host.Boot();
            Game.localUser.userProfile = new UserProfile();
            Game.OpenLoadout();
            string screen = Game.ScreenDump();
            // The Passive row lists the Environment Suit first and chosen, then Teleport as
            // Button1.
            Assert.Matches("Row4\\s+Title \"Passive\"\\s+ButtonContainer\\s+Button0 \\[image texMagePassiveIcon\\] <button chosen> tooltip \"Environment Suit\" / \"Holding the Jump key.*\\s+Name \"Environment Suit\"\\s+Button1 .*\\s+Name \"Teleport\"", screen);
            var body = Host.Spawn(TeleportButton);
            var passive = body.GetComponent<TeleportPassive>();
            Assert.True(passive);
            // The spawned body gets a TeleportPassive whose slot holds WeavePassive.Teleport under
            // the skill name ElementalWeavePassive.
            Assert.Same(WeavePassive.Teleport, passive.slot.skillDef);
            Assert.Equal("ElementalWeavePassive", passive.slot.skillName);
        }

        [Fact]
        public void AnAirJumpTeleportsAlongTheAimHiddenAndLeavesWithExitSpeed()
        {
            Host.Spawn(TeleportButton);
            var model = Game.player.modelLocator.modelTransform;
            var characterModel = model.GetComponent<CharacterModel>();
            var hurtBox = Game.player.mainHurtBox;
            Aim(new Vector3(0f, 4f, 30f));
            // Space is pressed and held over two frames. Only one jump is logged, the ground one,
            // because the air press starts the teleport instead.
            var log = Host.LogOf(() => { JumpOffGround(); Input.Press(KeyCode.Space); World.Frame(Host.Frame); World.Frame(Host.Frame); });
            Assert.Equal(1, log.Count(l => l == "[Jump] MageBody"));
            Vector3 from = Game.player.corePosition;
            Host.Run(0.05f);
            // At 0.05 s the Body state machine is in WeaveBlink, the model is invisible and the
            // main hurt box is inactive.
            Assert.Equal("WeaveBlink", EntityStateMachine.FindByCustomName(Game.player.gameObject, "Body").state.GetType().Name);
            Assert.True(characterModel.invisibilityCount > 0);
            Assert.False(hurtBox.gameObject.activeInHierarchy);
            var body = EntityStateMachine.FindByCustomName(Game.player.gameObject, "Body");
            Input.Release(KeyCode.Space);
            // Frames run until the state leaves WeaveBlink. The body has then moved about 22
            // units, mostly along z, and is visible and hittable again.
            log = Host.LogOf(() => { while (body.state is States.WeaveBlink) World.Frame(Host.Frame); });
            Vector3 travel = Game.player.corePosition - from;
            Assert.InRange(travel.magnitude, 21.5f, 22.5f);
            Assert.True(travel.z > 21f);
            Assert.Equal(0, characterModel.invisibilityCount);
            Assert.True(hurtBox.gameObject.activeInHierarchy);
            // The start sound played before this block's log began, so it is searched for in the
            // last 40 world lines.
            Assert.Contains("[Sound] Play_huntress_shift_start @MageBody", World.Lines.Skip(World.Lines.Count - 40));
            Assert.Contains("[Sound] Play_huntress_shift_end @MageBody", log);
            Assert.Contains(log, l => l.StartsWith("[Effect] ElementalWeaveBlinkArrive"));
            // On arrival an overlay using TeleportOverlay is added. The body leaves moving forward
            // at 5 to 6 along z, falling no faster than 0.7, and the cooldown is close to 10 s.
            Assert.Contains(characterModel.activeOverlays, o => o.originalMaterial == WeaveAssets.TeleportOverlay);
            Assert.InRange(Motor.velocity.z, 5f, 6f);
            Assert.True(Motor.velocity.y >= -0.7f);
            Assert.InRange(Game.player.GetComponent<TeleportPassive>().slot.cooldownRemaining, 9.5f, 10f);
        }

        [Fact]
        public void TheTeleportStopsShortOfAWallAndNeverLeavesDownward()
        {
            Host.Spawn(TeleportButton);
            // From z 30 with the aim at z 60, the teleport ends between z 38.5 and 39.5, short of
            // the wall.
            Game.player.transform.position = new Vector3(0f, 1f, 30f);
            Host.Run(0.1f);
            Teleport(new Vector3(0f, 1.5f, 60f));
            Host.Run(0.3f);
            Assert.InRange(Game.player.transform.position.z, 38.5f, 39.5f);

            Host.Spawn(TeleportButton);
            // Aiming downward still leaves the body with a vertical speed above -0.7.
            Teleport(new Vector3(0f, -3f, 10f));
            var machine = EntityStateMachine.FindByCustomName(Game.player.gameObject, "Body");
            while (machine.state is States.WeaveBlink) World.Frame(Host.Frame);
            Assert.True(Motor.velocity.y > -0.7f);
        }

        [Fact]
        public void OnTheGroundAJumpIsAJumpAndDuringTheCooldownAnExtraJumpIsUsed()
        {
            Host.Spawn(TeleportButton);
            // Two base jumps give one air jump, which shows the ready teleport takes priority over
            // it.
            Game.player.baseJumpCount = 2;
            Game.player.RecalculateStats();
            Aim(new Vector3(0f, 4f, 30f));
            var log = Host.LogOf(() => Host.Tap(KeyCode.Space));
            Assert.Contains("[Jump] MageBody", log);
            Assert.DoesNotContain(log, l => l.Contains("WeaveBlink"));
            Host.Run(0.2f);
            // The first air press starts WeaveBlink without spending the air jump. The next press,
            // made during the cooldown, is a normal air jump.
            log = Host.LogOf(() => { Host.Tap(KeyCode.Space); Host.Run(0.3f); });
            Assert.Contains("[State] MageBody/Body: WeaveBlink", log);
            Assert.DoesNotContain("[Jump] MageBody (air jump)", log);
            log = Host.LogOf(() => { Host.Tap(KeyCode.Space); Host.Run(0.1f); });
            Assert.Contains("[Jump] MageBody (air jump)", log);
            Assert.DoesNotContain("[State] MageBody/Body: WeaveBlink", log);
        }

        [Fact]
        public void WithExtraJumpsFirstTheTeleportWaitsUntilTheyAreSpent()
        {
            // With ExtraJumpsFirst the order reverses: the air jump is spent first and only the
            // next press teleports.
            WeaveConfig.Teleport.ExtraJumpsFirst.Value = true;
            try
            {
                Host.Spawn(TeleportButton);
                Game.player.baseJumpCount = 2;
                Game.player.RecalculateStats();
                JumpOffGround();
                var log = Host.LogOf(() => { Host.Tap(KeyCode.Space); Host.Run(0.1f); });
                Assert.Contains("[Jump] MageBody (air jump)", log);
                log = Host.LogOf(() => { Host.Tap(KeyCode.Space); Host.Run(0.1f); });
                Assert.Contains("[State] MageBody/Body: WeaveBlink", log);
            }
            finally
            {
                WeaveConfig.Teleport.ExtraJumpsFirst.Value = false;
            }
        }

        /// <summary>Fall speed after holding jump for a while in the air.</summary>
        private static float FallWhileHoldingJump()
        {
            // The body is placed 30 units up and falls for 0.5 s before Space is held for 1 s, so
            // the returned vertical speed shows whether holding jump hovers.
            Game.player.transform.position = new Vector3(-20f, 30f, 0f);
            Host.Run(0.5f);
            Input.Press(KeyCode.Space);
            Host.Run(1f);
            float fall = Motor.velocity.y;
            Input.Release(KeyCode.Space);
            return fall;
        }

        [Fact]
        public void TheTeleportReplacesTheHoverUnlessKeepHoverAndTheSuitHoversButNeverTeleports()
        {
            Host.Spawn(TeleportButton);
            Aim(new Vector3(-20f, 30f, 40f));
            // With the Teleport passive, holding jump does not hover and the body falls faster
            // than 10.
            Assert.True(FallWhileHoldingJump() < -10f);

            WeaveConfig.Teleport.KeepHover.Value = true;
            try
            {
                Host.Spawn(TeleportButton);
                Aim(new Vector3(-20f, 30f, 40f));
                // With KeepHover on, the fall speed stays between -2.6 and 0 and the held press
                // still starts WeaveBlink.
                var log = Host.LogOf(() => Assert.InRange(FallWhileHoldingJump(), -2.6f, 0f));
                Assert.Contains("[State] MageBody/Body: WeaveBlink", log);
            }
            finally
            {
                WeaveConfig.Teleport.KeepHover.Value = false;
            }

            // Host.Spawn with no argument gives the default Environment Suit, which hovers, never
            // teleports and adds no TeleportPassive.
            Host.Spawn();
            Aim(new Vector3(-20f, 30f, 40f));
            var suit = Host.LogOf(() => Assert.InRange(FallWhileHoldingJump(), -2.6f, 0f));
            Assert.DoesNotContain("[State] MageBody/Body: WeaveBlink", suit);
            Assert.False(Game.player.GetComponent<TeleportPassive>());
        }
    }
}
