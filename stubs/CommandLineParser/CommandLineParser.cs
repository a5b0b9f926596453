// Stands in for the CommandLineArgumentsParser package, which the NuGet registry here does not
// serve: the parser class that FentaRa's Program uses, with the members it calls and nothing more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommandLineParser.Arguments;
using CommandLineParser.Validation;

namespace CommandLineParser
{
    public class AdditionalArgumentsSettings
    {
        public bool AcceptAdditionalArguments { get; set; } = true;
    }

    /// <summary>
    /// Reads -x and --long-name arguments into the properties of an options object that carry
    /// argument attributes, then checks the certifications on the object's class. The first
    /// problem is printed to the console and leaves ParsingSucceeded false.
    /// </summary>
    public class CommandLineParser
    {
        private readonly List<(PropertyInfo Property, Argument Argument)> arguments = new List<(PropertyInfo, Argument)>();
        private readonly List<ArgumentCertification> certifications = new List<ArgumentCertification>();
        private readonly Dictionary<Argument, object> parsedValues = new Dictionary<Argument, object>();
        private object options;

        public bool IgnoreCase { get; set; }
        // Grouped short switches (-abc) are never read; callers set this false.
        public bool AllowShortSwitchGrouping { get; set; }
        public bool ShowUsageOnEmptyCommandline { get; set; }
        public string ShowUsageHeader { get; set; }
        public string ShowUsageFooter { get; set; }
        public AdditionalArgumentsSettings AdditionalArgumentsSettings { get; } = new AdditionalArgumentsSettings();
        public List<string> ShowUsageCommands { get; } = new List<string>();
        public bool ParsingSucceeded { get; private set; }

        public void ExtractArgumentAttributes(object options)
        {
            this.options = options;
            foreach (PropertyInfo property in options.GetType().GetProperties())
            {
                Argument argument = property.GetCustomAttribute<Argument>();
                if (argument != null)
                {
                    arguments.Add((property, argument));
                }
            }
            certifications.AddRange(options.GetType().GetCustomAttributes<ArgumentCertification>());
        }

        public void ParseCommandLine(string[] args)
        {
            ParsingSucceeded = false;
            parsedValues.Clear();

            if ((args.Length == 0 && ShowUsageOnEmptyCommandline) || (args.Length == 1 && ShowUsageCommands.Contains(args[0])))
            {
                ShowUsage();
                return;
            }

            try
            {
                ReadArguments(args);
                Check();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }

            foreach ((PropertyInfo property, Argument argument) in arguments)
            {
                object value = parsedValues.TryGetValue(argument, out object parsed) ? parsed : argument.Default;
                if (value is List<object> values)
                {
                    Array array = Array.CreateInstance(property.PropertyType.GetElementType(), values.Count);
                    for (int i = 0; i < values.Count; i++)
                    {
                        array.SetValue(values[i], i);
                    }
                    value = array;
                }
                if (value != null)
                {
                    property.SetValue(options, value);
                }
            }
            ParsingSucceeded = true;
        }

        public void ShowParsedArguments(bool showOmittedArguments)
        {
            foreach (Argument argument in arguments.Select(a => a.Argument))
            {
                if (parsedValues.TryGetValue(argument, out object value))
                {
                    string text = value is IEnumerable list && !(value is string) ? string.Join(", ", list.Cast<object>()) : value?.ToString();
                    Console.WriteLine($"{argument.Forms}: {text}");
                }
                else if (showOmittedArguments)
                {
                    Console.WriteLine($"{argument.Forms}: (omitted)");
                }
            }
        }

        private StringComparison Comparison => IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        private Argument Find(string name) => arguments.Select(a => a.Argument).FirstOrDefault(a => a.IsNamed(name, Comparison));

        private bool IsUsed(string name)
        {
            Argument argument = Find(name);
            return argument != null && parsedValues.ContainsKey(argument);
        }

        private void ReadArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string name = arg.StartsWith("--") ? arg.Substring(2) : (arg.Length == 2 && arg[0] == '-') ? arg.Substring(1) : null;
                if (name == null)
                {
                    if (arg.StartsWith("-") || !AdditionalArgumentsSettings.AcceptAdditionalArguments)
                    {
                        throw new Exception($"Unknown argument '{arg}'.");
                    }
                    continue;
                }

                Argument argument = Find(name) ?? throw new Exception($"Unknown argument '{arg}'.");
                if (parsedValues.ContainsKey(argument) && !argument.Multiple)
                {
                    throw new Exception($"Argument {argument.Forms} is given more than once.");
                }

                object value = null;
                if (argument.TakesValue && i + 1 < args.Length)
                {
                    string text = args[++i];
                    try
                    {
                        value = argument.Convert(text);
                    }
                    catch (Exception e)
                    {
                        throw new Exception($"Invalid value '{text}' for argument {argument.Forms}. {e.Message}");
                    }
                }
                else if (argument.TakesValue && !argument.ValueIsOptional)
                {
                    throw new Exception($"Argument {argument.Forms} needs a value.");
                }
                else if (!argument.TakesValue)
                {
                    value = argument.Convert(null);
                }

                if (argument.Multiple)
                {
                    if (!parsedValues.ContainsKey(argument))
                    {
                        parsedValues[argument] = new List<object>();
                    }
                    ((List<object>)parsedValues[argument]).Add(value);
                }
                else
                {
                    parsedValues[argument] = value ?? argument.Default;
                }
            }
        }

        private void Check()
        {
            Argument missing = arguments.Select(a => a.Argument).FirstOrDefault(a => !a.Optional && !parsedValues.ContainsKey(a));
            if (missing != null)
            {
                throw new Exception($"Argument {missing.Forms} is mandatory and was not given.");
            }
            ArgumentCertification broken = certifications.FirstOrDefault(c => !c.IsMetBy(IsUsed));
            if (broken != null)
            {
                throw new Exception(broken.Description);
            }
        }

        private void ShowUsage()
        {
            Console.WriteLine(ShowUsageHeader);
            foreach (Argument argument in arguments.Select(a => a.Argument))
            {
                Console.WriteLine(argument.Forms);
                Console.WriteLine(argument.FullDescription);
                Console.WriteLine();
            }
            Console.WriteLine(ShowUsageFooter);
        }
    }
}
