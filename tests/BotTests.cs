using System.Linq;
using Xunit;

namespace GungeonOnline.Tests
{
    public class BotTests
    {
        [Fact]
        public void TakeABreakPlaysForUsUntilWeMoveAndTheOthersSeeTheBot()
        {
            using var run = new RunPair(28111);
            string before = RunPair.Look(run.Host, "player:").Single();
            run.Host.Send("key F6");
            run.Host.WaitFor("Take a Break: the bot plays for us; moving takes control back.");
            // The bot follows its partner by itself, and the others see it marked as a bot.
            run.Guest.Send("down D");
            run.Guest.Send("wait 1.5");
            run.Guest.Send("up D");
            RunPair.LookUntil(run.Host, "player:", l => FightTests.At(l.Single()) != FightTests.At(before), 20);
            run.Guest.Send("key F8");
            RunPair.LookUntil(run.Guest, "player:", l => run.Guest.Screen().Contains("label: Ana (bot)"), 10);
            // A key press while the fight pull moves us is not counted; press until it is.
            run.Host.PressUntil("D", "Take a Break off (", 20);
            // The multiplayer window's toggle starts it too.
            int off = run.Host.WaitFor("Take a Break off (");
            run.Host.Send("key F8");
            run.Host.Send("wait 0.3");
            run.Host.Send("click Take a Break (the bot plays for you");
            run.Host.WaitFor("Take a Break: the bot plays for us; moving takes control back.", 10, off);
        }

        [Fact]
        public void AGuestWhoLeavesMidRunIsPlayedByAStandInUntilTheyReturn()
        {
            using var run = new RunPair(28121);
            run.Guest.Send("key F8");
            run.Guest.Send("wait 0.2");
            run.Guest.Send("click Leave");
            run.Host.WaitFor("Ben left: their character keeps playing as a bot (stand-in in player 2's place).");
            RunPair.LookUntil(run.Host, "player:", l => l.Count == 2 && l.Any(p => p.StartsWith("player: PlayerConvict")), 10);
            run.Guest.Send("type 2 127.0.0.1:28121");
            run.Guest.Send("wait 0.2");
            run.Guest.Send("click Join");
            run.Host.WaitFor("Ben is back: their stand-in hands over.", 40);
        }

        [Fact]
        public void AStandInsShotsReachTheOtherGuests()
        {
            using var run = new RunPair(28161);
            using var third = new HostRun(28161, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Cy", "--gungeon-online-test-run", "Guide");
            third.WaitFor("Floor matches the host's", 60);
            run.Guest.Send("key F8");
            run.Guest.Send("wait 0.2");
            run.Guest.Send("click Leave");
            run.Host.WaitFor("Ben left: their character keeps playing as a bot (stand-in in player 2's place).");
            // Nobody else shoots: the sidearm bullets player 3 sees are the stand-in's, fighting beside the host.
            run.Host.Send("down D");
            run.Host.Send("wait 2");
            run.Host.Send("up D");
            run.Host.WaitFor("Fight started in");
            RunPair.LookUntil(third, "bullet: BasicBullet", l => l.Count > 0, 20);
        }

        [Fact]
        public void WhileTheMultiplayerMenuIsOpenTheGamesOwnKeysDoNotActOnIt()
        {
            using var run = new RunPair(28141);
            run.Host.Send("key Escape");
            run.Guest.WaitFor("Ana paused the game.");
            run.Host.Send("wait 0.5");
            run.Host.Send("click MULTIPLAYER");
            run.Host.Send("wait 0.5");
            Assert.Contains("label: MULTIPLAYER", run.Host.Screen());
            // The menu's own toggle starts Take a Break.
            run.Host.Send("click Take a Break: the bot plays until you move");
            run.Host.WaitFor("Take a Break: the bot plays for us; moving takes control back.");
            // Escape closes the menu; the game stays paused under it.
            run.Host.Send("key Escape");
            run.Host.Send("wait 0.5");
            var screen = run.Host.Screen();
            Assert.DoesNotContain("label: MULTIPLAYER", screen);
            Assert.Contains("df button: TAKE A BREAK", screen);
            Assert.DoesNotContain("Ana unpaused the game.", run.Guest.Output);
            // The pause menu's TAKE A BREAK unpauses and hands us to the bot.
            run.Host.Send("click TAKE A BREAK");
            run.Host.WaitFor("Pause menu: Take a Break.");
            run.Guest.WaitFor("Ana unpaused the game.");
        }

        [Fact]
        public void TwoTestBotsPlayAFloorWithNoOneAtTheKeys()
        {
            var bot = new[] { "--gungeon-online-bot" };
            using var run = new RunPair(28151, hostExtra: bot, guestExtra: bot);
            run.Guest.WaitFor("Take a Break: the bot plays for us (test copy: stays on).");
            // The host's bot leads: it loots the entrance and fights its way room by room.
            run.Host.WaitFor("Bot: opening/picking up Chest.");
            run.Host.WaitFor("Fight started in tt_castle_NORMAL_2", 90);
        }
    }
}
