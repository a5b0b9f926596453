// Stands in for the CommandLineArgumentsParser package, which the NuGet registry here does not
// serve: the certification attributes that FentaRa's CliOptions uses, written from that use alone.
using System;
using System.Linq;

namespace CommandLineParser.Validation
{
    public enum EArgumentGroupCondition
    {
        ExactlyOneUsed,
    }

    /// <summary>
    /// A rule over the arguments that were used, checked after every argument was read. Names are
    /// comma-separated short or long names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public abstract class ArgumentCertification : Attribute
    {
        public string Description { get; set; }

        internal abstract bool IsMetBy(Func<string, bool> isUsed);

        protected static string[] Names(string list) => list.Split(',').Select(n => n.Trim()).ToArray();
    }

    public class ArgumentGroupCertification : ArgumentCertification
    {
        private readonly string[] arguments;
        private readonly EArgumentGroupCondition condition;

        public ArgumentGroupCertification(string arguments, EArgumentGroupCondition condition)
        {
            this.arguments = Names(arguments);
            this.condition = condition;
        }

        internal override bool IsMetBy(Func<string, bool> isUsed) =>
            condition == EArgumentGroupCondition.ExactlyOneUsed && arguments.Count(isUsed) == 1;
    }

    /// <summary>Met when the first arguments are unused, or every one of the second list is used.</summary>
    public class ArgumentRequiresOtherArgumentsCertification : ArgumentCertification
    {
        private readonly string[] arguments;
        private readonly string[] required;

        public ArgumentRequiresOtherArgumentsCertification(string arguments, string required)
        {
            this.arguments = Names(arguments);
            this.required = Names(required);
        }

        internal override bool IsMetBy(Func<string, bool> isUsed) => !arguments.Any(isUsed) || required.All(isUsed);
    }

    /// <summary>Broken when an argument of each list is used.</summary>
    public class DistinctGroupsCertification : ArgumentCertification
    {
        private readonly string[] group1;
        private readonly string[] group2;

        public DistinctGroupsCertification(string group1, string group2)
        {
            this.group1 = Names(group1);
            this.group2 = Names(group2);
        }

        internal override bool IsMetBy(Func<string, bool> isUsed) => !(group1.Any(isUsed) && group2.Any(isUsed));
    }
}
