// Stand-in for the test engine's command-line host `tap`: finds the command-line action plug-in
// named by the command words, sets its properties from the arguments, runs it and exits with its
// return value. Log messages go to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using OpenTap;
using OpenTap.Cli;
using OpenTap.Diagnostic;

class ConsoleListener : ILogListener
{
    readonly bool quiet;
    public ConsoleListener(bool quiet) => this.quiet = quiet;

    public void EventsLogged(IEnumerable<Event> events)
    {
        foreach (var e in events)
        {
            if (e.EventType == LogEventType.Debug || (quiet && e.EventType == LogEventType.Information)) continue;
            var line = $"{e.Source,-16} : {e.Message}";
            if (e.EventType <= LogEventType.Warning) Console.Error.WriteLine(line);
            else Console.WriteLine(line);
        }
    }

    public void Flush() => Console.Out.Flush();
}

static class Program
{
    static string[] Words(Type type)
    {
        var display = type.GetCustomAttribute<DisplayAttribute>();
        return display.Group.Append(display.Name).ToArray();
    }

    static int Main(string[] args)
    {
        Log.AddListener(new ConsoleListener(args.Contains("--quiet") || args.Contains("-q")));
        var actions = PluginManager.GetPlugins<ICliAction>().Where(t => t.GetCustomAttribute<DisplayAttribute>() != null).ToList();
        var match = actions
            .Select(t => (Type: t, Words: Words(t)))
            .Where(a => a.Words.Length <= args.Length && a.Words.SequenceEqual(args.Take(a.Words.Length)))
            .OrderByDescending(a => a.Words.Length)
            .FirstOrDefault();
        if (match.Type == null)
        {
            Console.WriteLine(args.Length == 0 ? "Usage: tap <command> [arguments]" : $"Unknown command '{string.Join(" ", args)}'.");
            Console.WriteLine("Commands:");
            foreach (var a in actions.OrderBy(a => string.Join(" ", Words(a))))
                Console.WriteLine($"  {string.Join(" ", Words(a)),-20} {a.GetCustomAttribute<DisplayAttribute>().Description}");
            return 1;
        }

        var action = (ICliAction)Activator.CreateInstance(match.Type);
        try
        {
            SetArguments(action, args.Skip(match.Words.Length).ToArray());
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }

        using var cancel = new CancellationTokenSource();
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; cancel.Cancel(); };
        int result;
        try
        {
            result = action.Execute(cancel.Token);
        }
        catch (Exception e)
        {
            Log.CreateSource("tap").Error(e);
            result = 1;
        }
        Log.Flush();
        return result;
    }

    /// <summary> Sets the [CommandLineArgument] properties from --name value (or -s value; bools are flags) and the [UnnamedCommandLineArgument] ones in order. </summary>
    static void SetArguments(object action, string[] args)
    {
        var props = action.GetType().GetProperties();
        var named = props.Select(p => (Prop: p, Attr: p.GetCustomAttribute<CommandLineArgumentAttribute>())).Where(x => x.Attr != null).ToList();
        var unnamed = new Queue<PropertyInfo>(props.Where(p => p.GetCustomAttribute<UnnamedCommandLineArgumentAttribute>() != null));
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            var target = arg.StartsWith("--") ? named.FirstOrDefault(x => "--" + x.Attr.Name == arg)
                : arg.StartsWith("-") && arg.Length > 1 ? named.FirstOrDefault(x => x.Attr.ShortName != null && "-" + x.Attr.ShortName == arg)
                : default;
            if (target.Prop != null)
            {
                if (target.Prop.PropertyType == typeof(bool))
                    target.Prop.SetValue(action, true);
                else if (i + 1 < args.Length)
                    target.Prop.SetValue(action, Convert.ChangeType(args[++i], target.Prop.PropertyType));
                else
                    throw new ArgumentException($"Missing value for argument '{arg}'.");
            }
            else if (!arg.StartsWith("-") && unnamed.Count > 0)
                unnamed.Dequeue().SetValue(action, arg);
            else
                throw new ArgumentException($"Unknown argument '{arg}'.");
        }
    }
}
