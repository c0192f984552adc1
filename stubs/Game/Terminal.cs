// Stands in for the game's class Terminal: the base of the console and the chat, with the game's list of console
// commands. Running a line splits it into words and calls the command's action; AddString is what the console prints.
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        // Constructing a command registers it, as in the game.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool onlyAdmin = false, bool onlyInBuildMode = false)
        {
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // What this terminal has printed, oldest first.
    public List<string> m_chatBuffer = new List<string>();

    // The command names the help and the type-ahead show; rebuilt by updateCommandList.
    public List<string> m_commandList = new List<string>();

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    private void updateCommandList()
    {
        m_commandList = new List<string>(commands.Keys);
        m_commandList.Sort();
    }

    // The console's input: the line's words go to the command named by the first.
    public void TryRunCommand(string text)
    {
        string[] words = (text ?? "").Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        commands.TryGetValue(words[0], out ConsoleCommand command);
        if (command == null)
        {
            AddString("Unknown command: " + words[0]);
            return;
        }
        command.RunAction(new ConsoleEventArgs { Args = words, FullLine = text, Context = this });
    }
}
