// Stands in for the CommandLineArgumentsParser package, which the NuGet registry here does not
// serve: the argument attributes that FentaRa's CliOptions uses, written from that use alone.
using System;
using System.Globalization;
using System.IO;

namespace CommandLineParser.Arguments
{
    /// <summary>
    /// What every argument attribute shares: its -x and --long-name forms, whether it may be left
    /// out, its help text, and how a value given on the command line becomes the property's value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class Argument : Attribute
    {
        protected Argument(char? shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char? ShortName { get; }
        public string LongName { get; }
        public bool Optional { get; set; } = true;
        public string FullDescription { get; set; }

        internal virtual bool TakesValue => true;
        internal virtual bool ValueIsOptional => false;
        internal virtual bool Multiple => false;
        internal virtual object Default => null;

        internal string Forms =>
            (ShortName.HasValue ? "-" + ShortName + (LongName != null ? ", " : "") : "") + (LongName != null ? "--" + LongName : "");

        internal bool IsNamed(string name, StringComparison comparison) =>
            (ShortName.HasValue && string.Equals(name, ShortName.ToString(), comparison)) || string.Equals(name, LongName, comparison);

        /// <summary>Turns one command-line value into the property's type; throws when it can't.</summary>
        internal abstract object Convert(string value);

        protected static FileSystemInfo Existing(FileSystemInfo path, bool mustExist) =>
            !mustExist || path.Exists ? path
                : throw new IOException($"{(path is FileInfo ? "File" : "Directory")} '{path.FullName}' does not exist.");
    }

    public class SwitchArgument : Argument
    {
        private readonly bool defaultValue;

        public SwitchArgument(char shortName, string longName, bool defaultValue) : base(shortName, longName)
        {
            this.defaultValue = defaultValue;
        }

        internal override bool TakesValue => false;
        internal override object Default => defaultValue;

        // A switch that is present turns its default over.
        internal override object Convert(string value) => !defaultValue;
    }

    public class ValueArgument : Argument
    {
        private readonly Type valueType;

        public ValueArgument(Type valueType, char shortName, string longName) : base(shortName, longName)
        {
            this.valueType = valueType;
        }

        public ValueArgument(Type valueType, string longName) : base(null, longName)
        {
            this.valueType = valueType;
        }

        public bool ValueOptional { get; set; }
        public object DefaultValue { get; set; }
        public bool AllowMultiple { get; set; }

        internal override bool ValueIsOptional => ValueOptional;
        internal override bool Multiple => AllowMultiple;
        internal override object Default => DefaultValue;

        internal override object Convert(string value) =>
            System.Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }

    public class FileArgument : Argument
    {
        public FileArgument(char shortName, string longName) : base(shortName, longName)
        {
        }

        public bool FileMustExist { get; set; }

        internal override object Convert(string value) => Existing(new FileInfo(value), FileMustExist);
    }

    public class DirectoryArgument : Argument
    {
        public DirectoryArgument(char shortName, string longName) : base(shortName, longName)
        {
        }

        public bool DirectoryMustExist { get; set; }

        internal override object Convert(string value) => Existing(new DirectoryInfo(value), DirectoryMustExist);
    }
}
