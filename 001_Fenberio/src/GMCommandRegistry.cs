/*
 * Runs a GM console: it keeps a case-insensitive table of named commands, splits an input line
 * into a command name and arguments, runs the matching handler, and writes the echoed input,
 * result or error to GMLogBuffer. Built-in commands are added lazily by EnsureBuiltIns the first
 * time help, suggestions or execution is used. Callers may add their own commands through the
 * public Register overloads. GetSuggestions gives autocomplete rows: command names while the first
 * word is being typed, then the command's own SuggestionProvider once a known name is followed by
 * whitespace. Execute also keeps the last 50 trimmed input lines in History.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Compendium;
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using Fenberio.Platform;
using Fenberio.Tutorials;
using Fenberio.UI;

/// <summary>
/// Tokenises a GM console input line and dispatches to a registered handler.
/// </summary>
public static class GMCommandRegistry
{
    /// <summary>
    /// One autocomplete row: Completion is the text to put into the input field, Usage and
    /// Description are shown beside it.
    /// </summary>
    public readonly struct Suggestion
    {
        /// <summary>
        /// Null arguments become empty strings, so readers of the three properties never see null.
        /// </summary>
        public Suggestion(string completion, string usage, string description)
        {
            Completion = completion ?? string.Empty;
            Usage = usage ?? string.Empty;
            Description = description ?? string.Empty;
        }

        public string Completion { get; }
        public string Usage { get; }
        public string Description { get; }
    }

    /// <summary>
    /// A registry entry. Because this is a struct, a copy read from s_commands must be written back
    /// after it is changed, as the private five-argument Register does.
    /// </summary>
    private struct Command
    {
        /// <summary>
        /// Full usage line such as "time &lt;0-24&gt;". It defaults to the bare name.
        /// AddCommandSuggestions checks it for whitespace to decide whether a completion needs a
        /// trailing space.
        /// </summary>
        public string Usage;
        public string Description;
        public CommandHandler Handler;
        /// <summary>
        /// Optional. When null, GetSuggestions falls back to a single row echoing this command's
        /// usage.
        /// </summary>
        public SuggestionProvider SuggestionProvider;
    }

    /// <summary>
    /// Receives the tokens after the command name, with quotes already removed. A non-empty return
    /// value is logged, and a thrown exception is logged as "Command failed".
    /// </summary>
    public delegate string CommandHandler(string[] args);

    /// <summary>
    /// Appends rows to results and stops at maxResults. The arguments string is everything after
    /// the first whitespace character, with trailing whitespace kept, so providers can tell whether
    /// a word is finished.
    /// </summary>
    private delegate void SuggestionProvider(
        string arguments,
        List<Suggestion> results,
        int maxResults);

    /// <summary>
    /// Keys are trimmed names compared with OrdinalIgnoreCase, so "spawnenemy" runs SpawnEnemy, and
    /// registering "Help" replaces "help".
    /// </summary>
    private static readonly Dictionary<string, Command> s_commands =
        new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Oldest first, capped at 50 by Execute. It holds every non-blank line entered, including
    /// unknown commands.
    /// </summary>
    private static readonly List<string> s_history = new List<string>();
    /// <summary>
    /// Set at the start of EnsureBuiltIns, before any registration happens.
    /// </summary>
    private static bool s_builtInsRegistered;

    public static IReadOnlyList<string> History => s_history;

    /// <summary>
    /// Builds one line per command, sorted by name, as the usage followed by " - description" when
    /// a description exists.
    /// </summary>
    public static string HelpText
    {
        get
        {
            // The help handler itself reads this property. Because the flag is already set, that
            // nested call returns at once.
            EnsureBuiltIns();
            var sb = new StringBuilder();
            sb.AppendLine("Commands:");
            var names = new List<string>(s_commands.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Count; i++)
            {
                var cmd = s_commands[names[i]];
                sb.Append("  ").Append(cmd.Usage);
                if (!string.IsNullOrEmpty(cmd.Description))
                    sb.Append(" - ").Append(cmd.Description);
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Splits a single help string into usage and description. If the help equals the name, or
    /// starts with the name plus a space, it is taken as the usage. For example, ("foo", "foo
    /// &lt;x&gt; does it") gives usage "foo &lt;x&gt; does it" and no description, while ("foo",
    /// "does it") gives usage "foo" and description "does it".
    /// </summary>
    public static void Register(string name, string help, CommandHandler handler)
    {
        string commandName = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
        bool helpContainsUsage = !string.IsNullOrWhiteSpace(help)
                                 && (string.Equals(help.Trim(), commandName, StringComparison.OrdinalIgnoreCase) ||
                                     help.TrimStart().StartsWith(commandName + " ",
                                         StringComparison.OrdinalIgnoreCase));

        Register(
            name,
            helpContainsUsage ? help : commandName,
            helpContainsUsage ? string.Empty : help,
            handler);
    }

    /// <summary>
    /// Adds or replaces an entry. Blank names and null handlers are ignored. A replacement is a
    /// fresh Command, so it has no SuggestionProvider even if the old entry had one.
    /// </summary>
    public static void Register(string name, string usage, string description, CommandHandler handler)
    {
        if (string.IsNullOrWhiteSpace(name) || handler == null) return;
        string commandName = name.Trim();

        s_commands[commandName] = new Command
        {
            Usage = string.IsNullOrWhiteSpace(usage) ? commandName : usage.Trim(),
            Description = description ?? string.Empty,
            Handler = handler,
        };
    }

    /// <summary>
    /// Fills results, after clearing them, with at most maxResults rows. For example, "sp" lists
    /// matching command names, while "time 1" asks SuggestTime with the arguments "1".
    /// </summary>
    public static void GetSuggestions(string input, List<Suggestion> results, int maxResults = 6)
    {
        if (results == null) throw new ArgumentNullException(nameof(results));

        results.Clear();
        // A zero or negative limit leaves results empty without loading anything.
        if (maxResults <= 0) return;

        EnsureBuiltIns();
        // Only leading whitespace is removed here. Trailing whitespace must survive so providers
        // can see that the user moved on to the next word.
        string line = (input ?? string.Empty).TrimStart();
        int separator = IndexOfWhitespace(line);
        if (separator < 0)
        {
            AddCommandSuggestions(line, results, maxResults);
            return;
        }

        string commandName = line.Substring(0, separator);
        // A name followed by a space that is not registered is still completed as a command name,
        // so a typo keeps showing candidates.
        if (!s_commands.TryGetValue(commandName, out Command command))
        {
            AddCommandSuggestions(commandName, results, maxResults);
            return;
        }

        string arguments = line.Substring(separator + 1);
        command.SuggestionProvider?.Invoke(arguments, results, maxResults);
        // Keeps at least one row visible after a known command, a completion of the name plus a
        // space, whenever the provider adds nothing or there is no provider.
        if (results.Count == 0)
            results.Add(new Suggestion(commandName + " ", command.Usage, command.Description));
    }

    /// <summary>
    /// Trims the input, records it in history, echoes it to the log, tokenizes it, then runs the
    /// handler. Blank input does nothing and is not recorded.
    /// </summary>
    public static void Execute(string input)
    {
        EnsureBuiltIns();
        if (string.IsNullOrWhiteSpace(input)) return;
        input = input.Trim();

        // History is recorded before the lookup, so unknown or failing commands are still in
        // History.
        s_history.Add(input);
        while (s_history.Count > 50) s_history.RemoveAt(0);

        GMLogBuffer.Append("> " + input, LogType.Log);

        string[] tokens = Tokenize(input);
        // Input made only of quote characters tokenizes to nothing. It is logged and recorded but
        // not run.
        if (tokens.Length == 0) return;

        string cmdName = tokens[0];
        string[] args = new string[tokens.Length - 1];
        Array.Copy(tokens, 1, args, 0, args.Length);

        if (!s_commands.TryGetValue(cmdName, out Command cmd))
        {
            GMLogBuffer.Append("Unknown command: " + cmdName + ". Type help.", LogType.Warning);
            return;
        }

        // Any exception from a handler is turned into an error log line with only its message, so
        // one broken command does not stop the console.
        try
        {
            string result = cmd.Handler(args);
            if (!string.IsNullOrEmpty(result))
                GMLogBuffer.Append(result, LogType.Log);
        }
        catch (Exception e)
        {
            GMLogBuffer.Append("Command failed: " + e.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Adds every built-in command once. Commands registered earlier under the same name, ignoring
    /// case, are replaced by the built-in version.
    /// </summary>
    public static void EnsureBuiltIns()
    {
        if (s_builtInsRegistered) return;
        // The flag is set before registering, so calling this again from inside a built-in (help,
        // through HelpText) cannot register twice.
        s_builtInsRegistered = true;

        Register("help", "help", "show this list", _ => HelpText);
        Register("clearlog", "clearlog", "clear GM log", _ =>
        {
            GMLogBuffer.Clear();
            return "Log cleared.";
        });
        // Commands with a SuggestionProvider go through the private five-argument Register, which
        // attaches the provider after the basic entry is stored.
        Register("time", "time <0-24>", "show or set the current hour", CmdTime, SuggestTime);
        Register("day", "day <absolute day>", "show or set the calendar day", CmdDay);
        Register("speed", "speed <value>", "show or set the time speed", CmdSpeed, SuggestSpeed);
        Register("pause", "pause", "toggle day/night pause", _ =>
        {
            var time = TimeController.Instance;
            if (time == null) return "No TimeController.";
            time.TogglePause();
            // Reports the multiplier as read after TogglePause, not a pause flag.
            return $"Speed: {time.timeSpeedMultiplier:F1}x";
        });
        Register("spawn", "spawn [count]", "spawn night enemies", CmdSpawn, SuggestSpawnCount);
        Register(
            "SpawnEnemy",
            "SpawnEnemy <ID|Name> [count]",
            "spawn a configured enemy",
            CmdSpawnEnemy,
            SuggestEnemies);
        Register(
            "fps",
            "fps [on|off|toggle]",
            "show or hide the frame rate display",
            CmdFrameRate,
            SuggestFrameRate);
        Register(
            "navdebug",
            "navdebug [on|off|toggle]",
            "show or hide runtime A* grids and paths",
            CmdNavigationDebug,
            SuggestNavigationDebug);
        Register("killall", "killall", "remove all enemies", _ =>
        {
            // Takes a snapshot of the live enemies before destroying any. The reported count
            // includes null entries, which the loop skips.
            var all = new List<CharacterNightEnemyAI>(CharacterNightEnemyAI.AllAlive);
            int n = all.Count;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null) UnityEngine.Object.Destroy(all[i].gameObject);
            return $"Killed {n} enemies.";
        });
        Register(
            "invincible",
            "invincible [player|plant|home|all] [on|off|toggle]",
            "toggle damage immunity for player-side units",
            CmdInvincible);
        Register(
            "joystick",
            "joystick [on|off|toggle]",
            "toggle mobile controls visibility (mobile testing on PC)",
            CmdJoystick);
        Register("PlantAll", "PlantAll [ID|Name|random]",
            "plant every empty field at the mature stage", CmdPlantAll, SuggestPlants);
        Register("GetItem", "GetItem <ID|Name> [amount]",
            "add an item to the player inventory", CmdGetItem, SuggestItems);
        Register("GetPlant", "GetPlant <外观ID>",
            "add a hybrid plant seed by appearance id", CmdGetPlant);
        Register("event", "event <ID|Name> [on|off]",
            "start or end a world event", CmdEvent, SuggestEvents);
        Register("loan", "loan <status|collect>",
            "inspect or collect the current loan", CmdLoan);
        Register("SetSkin", "SetSkin <ID|Name>",
            "replace the player base skin", CmdSetSkin, SuggestSkins);
        Register("SetHat", "SetHat <ID|Name|none>",
            "replace or remove the player hat", args => CmdSetOutfit(CharacterOutfitSlot.Hat, args),
            SuggestHats);
        Register("SetClothes", "SetClothes <ID|Name|none>",
            "replace or remove player clothes", args => CmdSetOutfit(CharacterOutfitSlot.Clothing, args),
            SuggestClothes);
        Register("Codex", "Codex <unlock|lock> <category> <ID|all>",
            "change compendium unlock state", CmdCodex, SuggestCodex);
        Register("tutorial", "tutorial <status|skipstep|skipall|restart>",
            "inspect or control the active tutorial", CmdTutorial, SuggestTutorial);
    }

    /// <summary>
    /// Controls the TutorialDirector that FindObjectOfType finds, including inactive objects. With
    /// no argument it defaults to "status", and the action is compared after trimming and
    /// lowercasing.
    /// </summary>
    private static string CmdTutorial(string[] args)
    {
        var director = UnityEngine.Object.FindObjectOfType<TutorialDirector>(true);
        if (director == null) return "No TutorialDirector.";
        string action = args.Length == 0 ? "status" : args[0].Trim().ToLowerInvariant();
        switch (action)
        {
            case "status":
                if (!director.IsRunning) return "Tutorial is not running.";
                return string.IsNullOrEmpty(director.ActiveStepName)
                    ? "Tutorial is running; no step is active yet."
                    : "Tutorial is running: " + director.ActiveStepName + ".";
            case "skipstep":
                if (!director.TrySkipCurrentStep()) return "No active tutorial step to skip.";
                // The step name is read after the skip, so this reports whatever ActiveStepName
                // holds at that point.
                return "Skipped tutorial step: " + director.ActiveStepName + ".";
            case "skipall":
                if (!director.IsRunning) return "Tutorial is not running.";
                director.SkipTutorial();
                return "Skipped the entire tutorial.";
            case "restart":
                director.RestartTutorial();
                return "Tutorial restart requested.";
            default:
                return "Usage: tutorial <status|skipstep|skipall|restart>";
        }
    }

    /// <summary>
    /// Offers the four actions of the tutorial command, filtered by prefix.
    /// </summary>
    private static void SuggestTutorial(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        AddValueSuggestions("tutorial", arguments,
            new[] { "status", "skipstep", "skipall", "restart" }, results, maxResults);
    }

    /// <summary>
    /// Arguments are optional: no target means "player" and no action means "toggle". For example,
    /// "invincible all" flips the all-units flag based on its current value, and "invincible plant
    /// on" sets the plant flag to true.
    /// </summary>
    private static string CmdInvincible(string[] args)
    {
        string target = args.Length == 0 ? "player" : args[0].ToLowerInvariant();
        string action = args.Length > 1 ? args[1].ToLowerInvariant() : "toggle";
        // Both "toggle" and unknown words map to null here, so the check below is what rejects
        // unknown actions before a target is chosen.
        bool? requested = action switch
        {
            "on" => true,
            "off" => false,
            "toggle" => null,
            _ => (bool?)null,
        };
        if (action is not ("on" or "off" or "toggle"))
            return "Usage: invincible [player|plant|home|all] [on|off|toggle]";

        bool current;
        Action<bool> apply;
        string label;
        // Each case reads the current flag and picks the matching setter, so the toggle and the
        // final assignment share the code below. "plants" is accepted as an alias of "plant".
        switch (target)
        {
            case "player":
                current = CharacterInvincibility.PlayerInvincible;
                apply = CharacterInvincibility.SetPlayerInvincible;
                label = "Player";
                break;
            case "plant":
            case "plants":
                current = CharacterInvincibility.PlantInvincible;
                apply = CharacterInvincibility.SetPlantInvincible;
                label = "Plants";
                break;
            case "home":
                current = CharacterInvincibility.HomeInvincible;
                apply = CharacterInvincibility.SetHomeInvincible;
                label = "Home";
                break;
            case "all":
                current = CharacterInvincibility.AllPlayerUnitsInvincible;
                apply = CharacterInvincibility.SetAllPlayerUnitsInvincible;
                label = "All player units";
                break;
            default:
                return "Usage: invincible [player|plant|home|all] [on|off|toggle]";
        }

        // A null request, meaning toggle, inverts the flag read above. Otherwise the explicit on
        // or off value is used.
        bool value = requested ?? !current;
        apply(value);
        return $"{label} invincibility {(value ? "on" : "off")}.";
    }

    /// <summary>
    /// Shows or hides the mobile controls through PlatformBootstrap.MobileControlsVisible. With no
    /// argument it toggles. Unknown words return the usage text and change nothing.
    /// </summary>
    private static string CmdJoystick(string[] args)
    {
        string action = args.Length == 0 ? "toggle" : args[0].ToLowerInvariant();
        bool current = PlatformBootstrap.MobileControlsVisible;
        bool value;
        switch (action)
        {
            case "on":
                value = true;
                break;
            case "off":
                value = false;
                break;
            case "toggle":
                value = !current;
                break;
            default:
                return "Usage: joystick [on|off|toggle]";
        }

        PlatformBootstrap.MobileControlsVisible = value;
        return $"Mobile controls {(value ? "on" : "off")}.";
    }

    /// <summary>
    /// Stores the entry with the public overload, then reads the struct back, sets the provider and
    /// writes it back. The name must be non-blank and the handler non-null; otherwise the entry is
    /// never stored and the lookup below throws.
    /// </summary>
    private static void Register(
        string name,
        string usage,
        string description,
        CommandHandler handler,
        SuggestionProvider suggestionProvider)
    {
        Register(name, usage, description, handler);
        var command = s_commands[name.Trim()];
        command.SuggestionProvider = suggestionProvider;
        s_commands[name.Trim()] = command;
    }

    private static void AddCommandSuggestions(
        string query,
        List<Suggestion> results,
        int maxResults)
    {
        var names = new List<string>(s_commands.Keys);
        // Sorts names that start with the query ahead of names that only contain it, and sorts
        // alphabetically within each group. For example, "me" lists names starting with "me"
        // before "time".
        names.Sort((left, right) =>
        {
            bool leftPrefix = left.StartsWith(query, StringComparison.OrdinalIgnoreCase);
            bool rightPrefix = right.StartsWith(query, StringComparison.OrdinalIgnoreCase);
            if (leftPrefix != rightPrefix) return leftPrefix ? -1 : 1;
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        });

        for (int i = 0; i < names.Count && results.Count < maxResults; i++)
        {
            string name = names[i];
            // An empty query matches every command, so an empty line lists the first maxResults
            // commands.
            if (!MatchesQuery(name, query)) continue;
            var command = s_commands[name];
            // Commands whose usage has more than one word get a trailing space, ready for an
            // argument.
            string completion = HasArguments(command.Usage) ? name + " " : name;
            results.Add(new Suggestion(completion, command.Usage, command.Description));
        }
    }

    /// <summary>
    /// Completes GetItem ids from the default ItemCatalog, matching on id or display name by
    /// substring.
    /// </summary>
    private static void SuggestItems(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        string query = arguments.Trim();
        var catalog = ItemCatalog.LoadDefault();
        if (catalog == null) return;

        // Pass 0 adds items whose id or name starts with the query, and pass 1 adds items that
        // only contain it. The test (pass == 0) != prefix puts each item in exactly one pass.
        for (int pass = 0; pass < 2 && results.Count < maxResults; pass++)
        {
            for (int i = 0; i < catalog.Items.Count && results.Count < maxResults; i++)
            {
                ItemDefinition item = catalog.Items[i];
                if (item == null) continue;
                bool prefix = StartsWith(item.ItemId, query) ||
                              StartsWith(item.DisplayName, query);
                if ((pass == 0) != prefix || !MatchesItem(item, query)) continue;
                string completion = "GetItem " + item.ItemId + " ";
                // Skips an id already offered, for example when the catalog lists two entries with
                // the same ItemId.
                if (ContainsCompletion(results, completion)) continue;
                results.Add(new Suggestion(
                    completion,
                    "GetItem " + item.ItemId + " [amount]",
                    item.DisplayName));
            }
        }
    }

    private static void SuggestPlants(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        string query = arguments.Trim();
        // "random" is offered first whenever the query is empty or a prefix of it, for example
        // "ra".
        if ("random".StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            results.Add(new Suggestion(
                "PlantAll random",
                "PlantAll random",
                "random mature plant for every empty field"));
        }

        var catalog = PlantCatalog.LoadDefault();
        // Stops before the catalog scan when "random" already filled the limit.
        if (catalog == null || results.Count >= maxResults) return;

        for (int pass = 0; pass < 2 && results.Count < maxResults; pass++)
        {
            for (int i = 0; i < catalog.Plants.Count && results.Count < maxResults; i++)
            {
                PlantDefinition plant = catalog.Plants[i];
                if (plant == null) continue;
                bool prefix = StartsWith(plant.PlantId, query) ||
                              StartsWith(plant.DisplayName, query);
                bool match = MatchesQuery(plant.PlantId, query) ||
                             MatchesQuery(plant.DisplayName, query);
                // Uses the same two-pass order as SuggestItems: prefix matches first, then
                // substring-only matches.
                if ((pass == 0) != prefix || !match) continue;

                string completion = "PlantAll " + plant.PlantId;
                if (!ContainsCompletion(results, completion))
                    results.Add(new Suggestion(completion, completion, plant.DisplayName));
            }
        }
    }

    /// <summary>
    /// Lists skins in catalog order, matched by substring on id or display name. There is no
    /// prefix-first pass here.
    /// </summary>
    private static void SuggestSkins(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
        if (catalog == null) return;

        string query = arguments.Trim();
        for (int i = 0; i < catalog.Skins.Count && results.Count < maxResults; i++)
        {
            CharacterSkinDefinition skin = catalog.Skins[i];
            if (skin == null || (!MatchesQuery(skin.Id, query) &&
                                 !MatchesQuery(skin.DisplayName, query))) continue;
            results.Add(new Suggestion(
                "SetSkin " + skin.Id,
                "SetSkin <ID|Name>",
                skin.DisplayName));
        }
    }

    private static void SuggestHats(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        SuggestOutfits("SetHat", CharacterOutfitSlot.Hat, arguments, results, maxResults);
    }

    private static void SuggestClothes(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        SuggestOutfits(
            "SetClothes", CharacterOutfitSlot.Clothing, arguments, results, maxResults);
    }

    /// <summary>
    /// Shared by SetHat and SetClothes. "none" is offered first when the query is a prefix of it,
    /// then outfits of the given slot that match by substring.
    /// </summary>
    private static void SuggestOutfits(
        string command,
        CharacterOutfitSlot slot,
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        string query = arguments.Trim();
        if ("none".StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            results.Add(new Suggestion(
                command + " none",
                command + " <ID|Name|none>",
                "remove outfit"));
        }

        CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
        if (catalog == null) return;

        foreach (CharacterOutfitDefinition outfit in catalog.EnumerateOutfits(slot))
        {
            if (results.Count >= maxResults) break;
            if (!MatchesQuery(outfit.Id, query) &&
                !MatchesQuery(outfit.DisplayName, query)) continue;
            results.Add(new Suggestion(
                command + " " + outfit.Id,
                command + " <ID|Name|none>",
                outfit.DisplayName));
        }
    }

    /// <summary>
    /// Suggests by stage, using the token count and whether the input ends in whitespace. "unl"
    /// completes the action, "unlock " or "unlock Pl" completes the category, and "unlock Plant "
    /// or "unlock Plant ro" lists entries.
    /// </summary>
    private static void SuggestCodex(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        string[] tokens = arguments.TrimStart().Split(
            new[] { ' ', '\t' },
            StringSplitOptions.RemoveEmptyEntries);
        // A trailing space means the last token is finished, which moves suggestions on to the
        // next argument.
        bool trailingWhitespace = arguments.Length > 0
            && char.IsWhiteSpace(arguments[arguments.Length - 1]);

        // Action stage. At most two rows are added here, and this stage does not check maxResults.
        if (tokens.Length == 0 || (tokens.Length == 1 && !trailingWhitespace))
        {
            string actionQuery = tokens.Length == 0 ? string.Empty : tokens[0];
            foreach (string action in new[] { "unlock", "lock" })
            {
                if (!action.StartsWith(actionQuery, StringComparison.OrdinalIgnoreCase)) continue;
                results.Add(new Suggestion(
                    "Codex " + action + " ",
                    "Codex <unlock|lock> <category> <ID|all>",
                    "change unlock state"));
            }
            return;
        }

        string selectedAction = tokens[0];
        // Category stage. The typed action is carried into the completion as written, without
        // checking it.
        if (tokens.Length == 1 || (tokens.Length == 2 && !trailingWhitespace))
        {
            string categoryQuery = tokens.Length < 2 ? string.Empty : tokens[1];
            foreach (CompendiumCategory category in Enum.GetValues(typeof(CompendiumCategory)))
            {
                if (!category.ToString().StartsWith(categoryQuery,
                    StringComparison.OrdinalIgnoreCase)) continue;
                results.Add(new Suggestion(
                    $"Codex {selectedAction} {category} ",
                    "Codex <unlock|lock> <category> <ID|all>",
                    category.ToString()));
                if (results.Count >= maxResults) return;
            }
            return;
        }

        // Entry stage. An unparseable category gives no rows, and GetSuggestions then shows the
        // usage fallback.
        if (!Enum.TryParse(tokens[1], true, out CompendiumCategory parsedCategory)) return;
        // Tokens after the category are joined with single spaces, so entry names that contain
        // spaces can still be matched.
        string entryQuery = tokens.Length > 2
            ? string.Join(" ", tokens, 2, tokens.Length - 2)
            : string.Empty;

        // "all" is only offered for unlock, because CmdCodex refuses to lock a whole category.
        if ("all".StartsWith(entryQuery, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(selectedAction, "unlock", StringComparison.OrdinalIgnoreCase))
        {
            results.Add(new Suggestion(
                $"Codex unlock {parsedCategory} all",
                "Codex unlock <category> all",
                "unlock category"));
        }

        CompendiumCatalog compendium = CompendiumCatalog.LoadDefault();
        if (compendium == null) return;
        foreach (CompendiumEntry entry in compendium.Enumerate(parsedCategory))
        {
            if (results.Count >= maxResults) break;
            if (!MatchesQuery(entry.Id, entryQuery) &&
                !MatchesQuery(entry.DisplayName, entryQuery)) continue;
            results.Add(new Suggestion(
                $"Codex {selectedAction} {parsedCategory} {entry.Id}",
                "Codex <unlock|lock> <category> <ID|all>",
                entry.DisplayName));
        }
    }

    /// <summary>
    /// Gathers event definitions from the running schedule first, then from the catalog. An exact
    /// id or name followed by a space yields on and off rows. Otherwise the candidates are listed
    /// in prefix-then-substring order.
    /// </summary>
    private static void SuggestEvents(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        string query = arguments.Trim();
        bool trailingWhitespace = arguments.Length > 0
                                  && char.IsWhiteSpace(arguments[arguments.Length - 1]);
        var system = WorldEventSystem.Instance;
        // Schedule definitions come first, so they also win the exact-match search below.
        // AddUnique drops nulls and repeats.
        var candidates = new List<WorldEventDefinition>();
        if (system != null)
        {
            for (int i = 0; i < system.Schedule.Count; i++)
                AddUnique(candidates, system.Schedule[i]?.Definition);
        }

        var catalog = WorldEventCatalog.LoadDefault();
        if (catalog != null)
        {
            for (int i = 0; i < catalog.Events.Count; i++)
                AddUnique(candidates, catalog.Events[i]);
        }

        // Takes the first candidate whose id or display name equals the trimmed query, ignoring
        // case. Substring matches do not count here.
        WorldEventDefinition selected = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!MatchesEvent(candidates[i], query)) continue;
            selected = candidates[i];
            break;
        }

        // Only once the name is complete, as in "event rain ", does the choice switch to on or
        // off.
        if (selected != null && trailingWhitespace)
        {
            results.Add(new Suggestion(
                "event " + selected.EventId + " on",
                "event " + selected.EventId + " on",
                "start event"));
            if (results.Count < maxResults)
            {
                results.Add(new Suggestion(
                    "event " + selected.EventId + " off",
                    "event " + selected.EventId + " off",
                    "end event"));
            }
            return;
        }

        for (int pass = 0; pass < 2 && results.Count < maxResults; pass++)
        {
            for (int i = 0; i < candidates.Count && results.Count < maxResults; i++)
            {
                var definition = candidates[i];
                bool prefix = StartsWith(definition.EventId, query) ||
                              StartsWith(definition.DisplayName, query);
                bool match = MatchesQuery(definition.EventId, query) ||
                             MatchesQuery(definition.DisplayName, query);
                if ((pass == 0) != prefix || !match) continue;
                results.Add(new Suggestion(
                    "event " + definition.EventId + " ",
                    "event " + definition.EventId + " [on|off]",
                    definition.DisplayName));
            }
        }
    }

    /// <summary>
    /// Lists enemies in catalog order, matched by substring on id or name, and shows the rank next
    /// to the display name.
    /// </summary>
    private static void SuggestEnemies(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        string query = arguments.Trim();
        var catalog = EnemyCatalog.LoadDefault();
        if (catalog == null) return;

        for (int i = 0; i < catalog.Enemies.Count && results.Count < maxResults; i++)
        {
            var enemy = catalog.Enemies[i];
            if (enemy == null) continue;
            bool match = MatchesQuery(enemy.EnemyId, query) ||
                         MatchesQuery(enemy.DisplayName, query);
            if (!match) continue;
            results.Add(new Suggestion(
                "SpawnEnemy " + enemy.EnemyId + " ",
                "SpawnEnemy " + enemy.EnemyId + " [count]",
                $"{enemy.DisplayName} ({enemy.Rank})"));
        }
    }

    /// <summary>
    /// The fixed hours shown here are only suggestions. CmdTime accepts any float.
    /// </summary>
    private static void SuggestTime(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        AddValueSuggestions("time", arguments, new[] { "0", "6", "12", "18", "24" }, results,
            maxResults);
    }

    private static void SuggestSpeed(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        AddValueSuggestions("speed", arguments, new[] { "0", "0.5", "1", "2", "5" }, results,
            maxResults);
    }

    private static void SuggestSpawnCount(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        AddValueSuggestions("spawn", arguments, new[] { "1", "5", "10", "20" }, results,
            maxResults);
    }

    private static void SuggestFrameRate(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        AddValueSuggestions("fps", arguments, new[] { "on", "off", "toggle" }, results,
            maxResults);
    }

    private static void SuggestNavigationDebug(
        string arguments,
        List<Suggestion> results,
        int maxResults)
    {
        AddValueSuggestions("navdebug", arguments, new[] { "on", "off", "toggle" }, results,
            maxResults);
    }

    /// <summary>
    /// Offers each fixed value that starts with the trimmed arguments, ignoring case. An empty
    /// query offers all of them, up to maxResults.
    /// </summary>
    private static void AddValueSuggestions(
        string command,
        string arguments,
        string[] values,
        List<Suggestion> results,
        int maxResults)
    {
        string query = arguments.Trim();
        for (int i = 0; i < values.Length && results.Count < maxResults; i++)
        {
            if (!values[i].StartsWith(query, StringComparison.OrdinalIgnoreCase)) continue;
            string completion = command + " " + values[i];
            results.Add(new Suggestion(completion, completion, string.Empty));
        }
    }

    /// <summary>
    /// Returns the index of the first whitespace character, or -1. Any Unicode whitespace counts,
    /// not only spaces.
    /// </summary>
    private static int IndexOfWhitespace(string value)
    {
        for (int i = 0; i < value.Length; i++)
            if (char.IsWhiteSpace(value[i])) return i;
        return -1;
    }

    /// <summary>
    /// A usage with any whitespace, such as "time &lt;0-24&gt;", is treated as taking arguments.
    /// </summary>
    private static bool HasArguments(string usage)
    {
        return !string.IsNullOrEmpty(usage) && IndexOfWhitespace(usage) >= 0;
    }

    private static bool MatchesItem(ItemDefinition item, string query)
    {
        return MatchesQuery(item.ItemId, query) || MatchesQuery(item.DisplayName, query);
    }

    /// <summary>
    /// An empty query matches everything. A null or empty value matches only an empty query. The
    /// test is a case-insensitive substring search.
    /// </summary>
    private static bool MatchesQuery(string value, string query)
    {
        return string.IsNullOrEmpty(query) ||
               (!string.IsNullOrEmpty(value) &&
                value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Prefix form of MatchesQuery, with the same rules for empty query and empty value.
    /// </summary>
    private static bool StartsWith(string value, string query)
    {
        return string.IsNullOrEmpty(query) ||
               (!string.IsNullOrEmpty(value) &&
                value.StartsWith(query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares completions case-insensitively, so ids that differ only in case count as
    /// duplicates.
    /// </summary>
    private static bool ContainsCompletion(List<Suggestion> results, string completion)
    {
        for (int i = 0; i < results.Count; i++)
            if (string.Equals(results[i].Completion, completion, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static void AddUnique(
        List<WorldEventDefinition> definitions,
        WorldEventDefinition definition)
    {
        // List.Contains uses the definition's equality, so a definition found both in the schedule
        // and in the catalog is kept once.
        if (definition == null || definitions.Contains(definition)) return;
        definitions.Add(definition);
    }

    // ---------- built-ins ----------

    private static string CmdTime(string[] args)
    {
        var t = TimeController.Instance;
        if (t == null) return "No TimeController.";
        if (args.Length == 0) return $"Time: {t.timeOfDay:F2}";
        // Accepts "6.5" in any culture, and also the current culture's format through the
        // fallback.
        if (!TryParseFloat(args[0], out float value)) return "Usage: time <0-24>";
        // Mathf.Repeat wraps into [0, 24): 25 becomes 1, -1 becomes 23 and 24 becomes 0.
        t.timeOfDay = Mathf.Repeat(value, 24f);
        return $"Time set to {t.timeOfDay:F2}";
    }

    private static string CmdSpeed(string[] args)
    {
        var t = TimeController.Instance;
        if (t == null) return "No TimeController.";
        if (args.Length == 0) return $"Speed: {t.timeSpeedMultiplier:F1}x";
        if (!TryParseFloat(args[0], out float value)) return "Usage: speed <value>";
        t.SetSpeed(value);
        // Reports the multiplier read back after SetSpeed rather than the value typed.
        return $"Speed set to {t.timeSpeedMultiplier:F1}x";
    }

    private static string CmdDay(string[] args)
    {
        var time = TimeController.Instance;
        if (time == null) return "No TimeController.";
        if (args.Length == 0) return $"Day: {time.DayIndex}";
        // Only integers of 1 or more are accepted. Zero, negatives and non-numbers get the usage
        // text.
        if (!int.TryParse(args[0], out int day) || day < 1) return "Usage: day <absolute day>";
        time.SetDay(day, true);
        return $"Day set to {time.DayIndex}.";
    }

    private static string CmdSpawn(string[] args)
    {
        var spawner = UnityEngine.Object.FindObjectOfType<CharacterNightEnemySpawner>();
        if (spawner == null) return "No CharacterNightEnemySpawner.";
        int count = 1;
        // A missing or non-numeric count means 1, and zero or negative counts are raised to 1.
        // There is no upper limit.
        if (args.Length > 0 && int.TryParse(args[0], out int parsed)) count = Mathf.Max(1, parsed);
        int spawned = 0;
        // Each successful spawn returns a non-null object. The result reports successes against
        // requests, for example "Spawned 3/5."
        for (int i = 0; i < count; i++)
            if (spawner.ForceSpawnOne() != null) spawned++;
        return $"Spawned {spawned}/{count}.";
    }

    private static string CmdFrameRate(string[] args)
    {
        // The true argument includes inactive objects, so a hidden display can still be found and
        // shown.
        var display = UnityEngine.Object.FindObjectOfType<FrameRateDisplay>(true);
        if (display == null) return "No FrameRateDisplay found.";

        if (args.Length == 0) return "FPS display: " + (display.IsVisible ? "on" : "off") + ".";
        string action = args[0];
        if (string.Equals(action, "on", StringComparison.OrdinalIgnoreCase))
            display.SetVisible(true);
        else if (string.Equals(action, "off", StringComparison.OrdinalIgnoreCase))
            display.SetVisible(false);
        else if (string.Equals(action, "toggle", StringComparison.OrdinalIgnoreCase))
            display.Toggle();
        else
            return "Usage: fps [on|off|toggle]";

        return "FPS display: " + (display.IsVisible ? "on" : "off") + ".";
    }

    private static string CmdNavigationDebug(string[] args)
    {
        // Called before any status query or change, so every branch works on the renderer that
        // EnsureInstance prepares.
        NavigationRuntimeDebugRenderer.EnsureInstance();
        if (args.Length == 0)
            return "Navigation debug: " +
                   (NavigationRuntimeDebugRenderer.IsVisible ? "on" : "off") + ".";

        string action = args[0];
        if (string.Equals(action, "on", StringComparison.OrdinalIgnoreCase))
            NavigationRuntimeDebugRenderer.SetVisible(true);
        else if (string.Equals(action, "off", StringComparison.OrdinalIgnoreCase))
            NavigationRuntimeDebugRenderer.SetVisible(false);
        else if (string.Equals(action, "toggle", StringComparison.OrdinalIgnoreCase))
            NavigationRuntimeDebugRenderer.ToggleVisible();
        else
            return "Usage: navdebug [on|off|toggle]";

        return "Navigation debug: " +
               (NavigationRuntimeDebugRenderer.IsVisible ? "on" : "off") + ".";
    }

    private static string CmdGetItem(string[] args)
    {
        if (args.Length == 0) return "Usage: GetItem <ID|Name> [amount]";
        // The last argument counts as an amount only when there are at least two arguments and it
        // parses as an integer. "GetItem Wheat Seed 5" looks up "Wheat Seed" with amount 5, while
        // "GetItem 5" looks up an item named "5".
        int amount = 1; int count = args.Length;
        if (args.Length > 1 && int.TryParse(args[args.Length-1], out int parsed))
        { amount = Mathf.Clamp(parsed, 1, 999); count--; }
        string query = string.Join(" ", args, 0, count);
        var catalog = ItemCatalog.LoadDefault();
        if (catalog == null) return "No ItemCatalog found at Resources/Catalogs/ItemCatalog.";
        if (!catalog.TryFind(query, out var item)) return $"Item not found: {query}.";
        var inventories = UnityEngine.Object.FindObjectsOfType<CharacterInventory>();
        if (inventories.Length == 0) return "No active CharacterInventory found.";
        var inventory = inventories[0];
        // Prefers the first inventory whose GameObject name contains "Player", ignoring case, and
        // otherwise keeps the first one found.
        for (int i = 0; i < inventories.Length; i++)
        { if (inventories[i].name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0) { inventory = inventories[i]; break; } }
        // Acquire returns the part that did not fit. Asking for 10 with 3 left over reports x7 and
        // "3 not added".
        int overflow = inventory.Acquire(item, amount); int added = amount - overflow;
        if (overflow != 0) return $"Added {item.DisplayName} ({item.ItemId}) x{added}; inventory full, {overflow} not added.";
        return $"Added {item.DisplayName} ({item.ItemId}) x{added}.";
    }

    /// <summary>
    /// Creates a hybrid seed for an appearance id and adds one to the player inventory, chosen the
    /// same way as in CmdGetItem. It returns true only when the whole unit was added.
    /// </summary>
    public static bool TryGetPlant(string appearanceId, out ItemDefinition seed)
    {
        seed = null;
        if (string.IsNullOrWhiteSpace(appearanceId)) return false;
        PlantHybridizationResult result =
            PlantHybridizationService.CreateSeedByAppearanceId(appearanceId.Trim());
        if (!result.Succeeded || result.ResultSeed == null) return false;
        CharacterInventory[] inventories = UnityEngine.Object.FindObjectsOfType<CharacterInventory>();
        if (inventories.Length == 0) return false;
        CharacterInventory inventory = inventories[0];
        for (int i = 0; i < inventories.Length; i++)
            if (inventories[i].name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0)
            { inventory = inventories[i]; break; }
        // The seed is assigned before the add, so on a false return seed is non-null when the add
        // left something over, and null on the earlier failures.
        seed = result.ResultSeed;
        return inventory.Add(seed, 1) == 0;
    }

    private static string CmdGetPlant(string[] args)
    {
        if (args.Length == 0) return "Usage: GetPlant <外观ID>";
        // All arguments are joined with single spaces to form the id.
        string id = string.Join(" ", args);
        if (!TryGetPlant(id, out ItemDefinition seed)) return "Failed to find plant with appearance id " + id + ".";
        return "Added " + seed.DisplayName + " (" + seed.ItemId + ") x1.";
    }

    /// <summary>
    /// Plants a mature plant on every empty FarmPlot. With no arguments it looks up "cactus", and
    /// "random" picks a plant per field from catalog entries that have a prefab.
    /// </summary>
    private static string CmdPlantAll(string[] args)
    {
        string query = args.Length == 0 ? "cactus" : string.Join(" ", args);
        var catalog = PlantCatalog.LoadDefault();
        if (catalog == null) return "No PlantCatalog found at Resources/Catalogs/PlantCatalog.";
        bool randomize = string.Equals(query, "random", StringComparison.OrdinalIgnoreCase);
        PlantDefinition selected = null;
        var plantable = new List<PlantDefinition>();
        if (randomize)
        {
            for (int i = 0; i < catalog.Plants.Count; i++)
            {
                var candidate = catalog.Plants[i];
                if (candidate != null && candidate.PlantPrefab != null) plantable.Add(candidate);
            }
            // Random mode needs at least one plant with a prefab, since Random.Range below would
            // fail on an empty list.
            if (plantable.Count == 0) return "PlantCatalog has no plants with a configured Plant Prefab.";
        }
        else if (!catalog.TryFind(query, out selected))
            return "Plant not found: " + query + ".";
        else if (selected.PlantPrefab == null)
            return selected.DisplayName + " (" + selected.PlantId + ") has no Plant Prefab.";
        var fields = UnityEngine.Object.FindObjectsOfType<FarmPlot>();
        int planted = 0, skipped = 0, failed = 0;
        for (int i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            if (field == null) continue;
            // Fields that already hold a plant are counted as skipped and left untouched.
            if (field.PlantCount > 0) { skipped++; continue; }
            // In random mode each field draws on its own. Random.Range(int, int) excludes the
            // upper bound, so the index stays valid.
            var plant = randomize ? plantable[UnityEngine.Random.Range(0, plantable.Count)] : selected;
            if (field.TryCreatePlant(plant, PlantStage.Mature, out _)) planted++; else failed++;
        }
        string target = randomize ? "random mature plants" :
            "mature " + selected.DisplayName + " (" + selected.PlantId + ")";
        return $"Planted {target} on {planted} fields; " + $"skipped {skipped} occupied; {failed} failed.";
    }

    private static string CmdSpawnEnemy(string[] args)
    {
        if (args.Length == 0) return "Usage: SpawnEnemy <ID|Name> [count]";
        int count = 1;
        int nameCount = args.Length;
        // Same trailing-count rule as GetItem, except the count only has a lower bound of 1.
        if (args.Length > 1 && int.TryParse(args[args.Length - 1], out int parsed))
        {
            count = Mathf.Max(1, parsed);
            nameCount--;
        }

        string query = string.Join(" ", args, 0, nameCount);
        var catalog = EnemyCatalog.LoadDefault();
        if (catalog == null || !catalog.TryFind(query, out var enemy))
            return "Enemy not found: " + query + ".";

        var spawner = UnityEngine.Object.FindObjectOfType<CharacterNightEnemySpawner>();
        if (spawner == null) return "No CharacterNightEnemySpawner.";

        int spawned = 0;
        for (int i = 0; i < count; i++)
        {
            if (spawner.ForceSpawnOne(enemy, 1f, 1f, 1f) != null) spawned++;
        }

        return $"Spawned {spawned}/{count} {enemy.DisplayName}.";
    }

    /// <summary>
    /// Uses today from TimeController, or day 1 when there is none. "collect" tries to collect
    /// today's loan. Any other argument, or none, reports the next scheduled loan.
    /// </summary>
    private static string CmdLoan(string[] args)
    {
        var economy = EconomyController.Instance;
        if (economy == null) return "No EconomyController.";
        int today = TimeController.Instance != null ? TimeController.Instance.DayIndex : 1;
        if (args.Length > 0 && string.Equals(args[0], "collect", StringComparison.OrdinalIgnoreCase))
            return economy.CollectLoan(today)
                ? $"Day {today} loan paid."
                : $"Day {today} loan failed.";

        // Looks up the next loan from today - 1, then turns the returned debt day into its
        // collection day and hour for display.
        if (!economy.TryGetNextLoan(today - 1, out int debtDay, out int amount))
            return "No remaining scheduled loan.";
        int collectionDay = EconomyController.GetCollectionDayForCompletedNight(debtDay);
        return $"Next loan: day {collectionDay} " +
               $"{EconomyController.FormatHour(economy.CollectionHour)}, {amount} coins.";
    }

    private static string CmdEvent(string[] args)
    {
        var system = WorldEventSystem.Instance;
        if (system == null) return "No WorldEventSystem.";
        // With no arguments, lists the ids of active events on one line.
        if (args.Length == 0)
        {
            if (system.ActiveEvents.Count == 0) return "Active events: none.";
            var builder = new System.Text.StringBuilder("Active events:");
            for (int i = 0; i < system.ActiveEvents.Count; i++)
                builder.Append(' ').Append(system.ActiveEvents[i].EventId);
            return builder.ToString();
        }

        // A trailing "off" ends the event and anything else starts it. A single argument is always
        // the name, so "event off" tries to start an event called "off".
        bool activate = args.Length < 2 || !string.Equals(args[args.Length - 1], "off",
            StringComparison.OrdinalIgnoreCase);
        // A trailing "on" or "off" is stripped from the name only when there are two or more
        // arguments. "event Meteor Shower off" looks up "Meteor Shower".
        int nameCount = args.Length > 1 &&
                         (string.Equals(args[args.Length - 1], "on", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(args[args.Length - 1], "off", StringComparison.OrdinalIgnoreCase))
            ? args.Length - 1
            : args.Length;
        string query = string.Join(" ", args, 0, nameCount);
        WorldEventDefinition definition = FindEventDefinition(system, query);
        if (definition == null) return "Event not found: " + query + ".";

        // A false result from TriggerEvent or EndEvent means the state did not change, which is
        // reported as "already active" or "already inactive".
        bool changed = activate
            ? system.TriggerEvent(definition)
            : system.EndEvent(definition);
        if (!changed)
            return "Event " + definition.EventId + " is already " +
                   (activate ? "active" : "inactive") + ".";
        return "Event " + definition.EventId + " " + (activate ? "started" : "ended") + ".";
    }

    private static string CmdSetSkin(string[] args)
    {
        if (args.Length == 0) return "Usage: SetSkin <ID|Name>";
        string query = string.Join(" ", args);
        // The skin id reported is read back from CharacterAppearanceSelection, so it is the
        // canonical id rather than the typed query.
        if (!CharacterAppearanceSelection.SetSkin(query, true)) return "Skin not found: " + query + ".";
        return "Skin changed to " + CharacterAppearanceSelection.SkinId + ".";
    }

    private static string CmdSetOutfit(CharacterOutfitSlot slot, string[] args)
    {
        string command = slot == CharacterOutfitSlot.Hat ? "SetHat" : "SetClothes";
        if (args.Length == 0) return "Usage: " + command + " <ID|Name|none>";
        string query = string.Join(" ", args);
        if (!CharacterAppearanceSelection.SetOutfit(slot, query, true))
            return "Outfit not found: " + query + ".";
        string id = slot == CharacterOutfitSlot.Hat
            ? CharacterAppearanceSelection.HatId
            : CharacterAppearanceSelection.ClothingId;
        // An empty id after the change is shown as "none". The slot name comes from the enum
        // value's ToString.
        return $"{slot} changed to {(string.IsNullOrEmpty(id) ? "none" : id)}.";
    }

    private static string CmdCodex(string[] args)
    {
        // Needs an action, a category and at least one entry word.
        if (args.Length < 3) return "Usage: Codex <unlock|lock> <category> <ID|all>";
        bool unlock = string.Equals(args[0], "unlock", StringComparison.OrdinalIgnoreCase);
        bool lockEntry = string.Equals(args[0], "lock", StringComparison.OrdinalIgnoreCase);
        if (!unlock && !lockEntry) return "First argument must be unlock or lock.";

        // Enum.TryParse here ignores case. It also accepts numeric strings that it can parse.
        if (!Enum.TryParse(args[1], true, out CompendiumCategory category))
            return "Category must be Plant, Enemy, Item, Skin, or Outfit.";
        string query = string.Join(" ", args, 2, args.Length - 2);

        // The whole joined query must equal "all", ignoring case, to affect a whole category.
        if (string.Equals(query, "all", StringComparison.OrdinalIgnoreCase))
        {
            if (!unlock) return "Locking an entire category is intentionally not supported.";
            int unlocked = CompendiumUnlockService.UnlockAll(category);
            return $"Unlocked {unlocked} {category} entries.";
        }

        // A missing catalog and a missing entry both lead to the not-found message. The resolved
        // entry.Id is used below in place of the query.
        var entry = CompendiumCatalog.LoadDefault()?.Find(category, query);
        if (entry == null) return $"Compendium entry not found: {category}/{query}.";

        if (unlock) CompendiumUnlockService.Unlock(category, entry.Id);
        else CompendiumUnlockService.Lock(category, entry.Id);
        return $"{category}/{entry.Id} {(unlock ? "unlocked" : "locked")}.";
    }

    /// <summary>
    /// Searches the live schedule first by exact id or display name, then falls back to the
    /// catalog's TryFind. Returns null when neither finds the event.
    /// </summary>
    private static WorldEventDefinition FindEventDefinition(
        WorldEventSystem system,
        string query)
    {
        for (int i = 0; i < system.Schedule.Count; i++)
        {
            var definition = system.Schedule[i]?.Definition;
            if (MatchesEvent(definition, query)) return definition;
        }

        var catalog = WorldEventCatalog.LoadDefault();
        if (catalog != null && catalog.TryFind(query, out var catalogDefinition))
            return catalogDefinition;
        return null;
    }

    /// <summary>
    /// Exact comparison ignoring case, not substring. A null definition never matches.
    /// </summary>
    private static bool MatchesEvent(WorldEventDefinition definition, string query)
    {
        return definition != null &&
               (string.Equals(definition.EventId, query, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(definition.DisplayName, query, StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryParseFloat(string s, out float result)
    {
        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return true;
        return float.TryParse(s, out result);
    }

    /// <summary>
    /// Splits on unquoted whitespace and drops the quote characters. `GetItem "Wheat Seed" 3` gives
    /// GetItem, Wheat Seed and 3. An unclosed quote keeps the rest of the line as one token, and
    /// `""` yields no token.
    /// </summary>
    private static string[] Tokenize(string input)
    {
        var list = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (c == '"') { quoted = !quoted; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                FlushToken(list, sb);
                continue;
            }
            sb.Append(c);
        }
        // Emits the last token, since the input has no trailing separator to trigger a flush.
        FlushToken(list, sb);
        return list.ToArray();
    }

    /// <summary>
    /// Empty buffers are skipped, so repeated spaces and empty quotes add nothing. Setting Length
    /// to 0 clears the builder for reuse.
    /// </summary>
    private static void FlushToken(List<string> tokens, StringBuilder sb)
    {
        if (sb.Length == 0) return;
        tokens.Add(sb.ToString());
        sb.Length = 0;
    }
}
