// Stand-in for SMath Studio, the host program that loads this plug-in: only the members that
// Plugin.cs, mcaduser and the example call, and no SMath behaviour beyond them.
using System;
using System.Numerics;

namespace SMath.Manager
{
    public interface IPlugin : IDisposable
    {
        AssemblyInfo[] Dependences { get; }
        void Initialize();
    }

    public interface IPluginHandleEvaluation : IPlugin
    {
        SMath.Math.TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
    }

    public interface IPluginLowLevelEvaluation : IPlugin
    {
        bool ExpressionEvaluation(SMath.Math.Term root, SMath.Math.Term[][] args, ref SMath.Math.Store context, ref SMath.Math.Term[] result);
    }

    public interface IPluginMathNumericEvaluation : IPlugin
    {
        bool NumericEvaluation(SMath.Math.Term value, SMath.Math.Numeric.TNumber[] args, ref SMath.Math.Numeric.TNumber result);
    }

    public class AssemblyInfo
    {
        public AssemblyInfo(string title, Version version, Guid guid)
        {
            Title = title;
            Version = version;
            Guid = guid;
        }

        public string Title { get; }
        public Version Version { get; }
        public Guid Guid { get; }
    }

    public class SessionProfile
    {
    }
}

namespace SMath.Math
{
    public enum TermType
    {
        Operand,
        Function
    }

    public class Store
    {
    }

    public class Term
    {
        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }

        public string Text { get; }
        public TermType Type { get; }
        public int ArgsCount { get; }

        public override bool Equals(object obj)
        {
            Term term = obj as Term;
            return term != null && term.Text == Text && term.Type == Type && term.ArgsCount == ArgsCount;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Text, Type, ArgsCount);
        }
    }

    public class TermInfo
    {
        private readonly Term term;

        public TermInfo(string text, TermType type, int argsCount, string description)
        {
            term = new Term(text, type, argsCount);
            Description = description;
        }

        public string Text
        {
            get
            {
                return term.Text;
            }
        }

        public string Description { get; }

        public static explicit operator Term(TermInfo info)
        {
            return info.term;
        }
    }
}

namespace SMath.Math.Numeric
{
    /// <summary>A number as mcaduser exchanges it: a complex scalar, a matrix of them ([row, column]) or a string.</summary>
    public class TNumber
    {
        public Complex Value;
        public Complex[,] Matrix;
        public string Text;
    }
}
