/*
 * Runs the program in the main menu through ExampleProcess and checks its console text: the load
 * banner, and the replies to typed commands before any game has started.
 */
namespace TerminalAddMoney.Tests;

using Xunit;

public sealed class StartTests
{
    [Fact]
    public void LoadsInTheMainMenuAndEndsWithItsInput()
    {
        using ExampleProcess menu = new(null);
        // Close hands back the collected output, which the assertions below search.
        string output = menu.Close();
        Assert.Contains("[Info   : Terminal Add Money] Terminal Add Money 1.0.0.4 loaded.", output);
        Assert.DoesNotContain("handlers registered", output);
    }

    [Fact]
    public void TypedCommandsAnswerInTheMainMenu()
    {
        using ExampleProcess menu = new(null);
        foreach (string line in new[] { "AddM 5", "AddM -3", "addmoney", "RR now", "hello" }) menu.Type(line);
        // Replies are awaited in typing order: "AddM -3" and the bare "addmoney" each draw the
        // usage line, hence two identical waits.
        menu.WaitFor("\nStart a game before adding credits.\n");
        menu.WaitFor("\nUsage: AddMoney <positive whole number> (alias: AddM).\n");
        menu.WaitFor("\nUsage: AddMoney <positive whole number> (alias: AddM).\n");
        menu.WaitFor("\nUsage: Reroll (alias: RR).\n");
        menu.WaitFor("\n[\"hello\" is not a command.]\n");
    }
}
