using System;

namespace Samples
{
    /// <summary>
    /// add (AORB), shl (SOR), clt (ROR) and or (LOR), each once.
    /// </summary>
    public class Calculator
    {
        public static int Add(int a, int b) { return a + b; }

        public static int Shift(int a) { return a << 2; }

        public static bool IsLess(int a, int b) { return a < b; }

        public static int Mask(int a, int b) { return a | b; }
    }

    public class Publisher
    {
        public event EventHandler Changed;

        public void Raise() { Changed(this, EventArgs.Empty); }
    }

    /// <summary>
    /// An event subscription whose handler has a sibling of the same signature (DEH, DMC).
    /// </summary>
    public class Subscriber
    {
        public string Seen;

        public void Subscribe(Publisher publisher) { publisher.Changed += OnChanged; }

        private void OnChanged(object sender, EventArgs e) { Seen = "changed"; }

        private void OnOther(object sender, EventArgs e) { Seen = "other"; }
    }

    public delegate string Transform(string s);

    /// <summary>
    /// A delegate made from a method that has a sibling with the same parameters (DMC).
    /// </summary>
    public class Converter
    {
        public static string Upper(string s) { return s.ToUpper(); }

        public static string Lower(string s) { return s.ToLower(); }

        public static string Shout() { Transform t = Upper; return t("Hey"); }
    }

    /// <summary>
    /// A multi-dimensional array built with a newobj whose type has no definition to look up.
    /// </summary>
    public class Grid
    {
        public static int[,] Make() { return new int[2, 2]; }
    }

    /// <summary>
    /// Two methods combined into one local delegate (DMO).
    /// </summary>
    public class Pipeline
    {
        public static string Log = "";

        static void First() { Log += "1"; }

        static void Second() { Log += "2"; }

        public static string Run(string start)
        {
            Log = start;
            Action steps = null;
            steps += First;
            steps += Second;
            steps();
            return Log;
        }
    }

    /// <summary>
    /// Methods combined into two fields, and a parameter combined into a local before and after a
    /// method: no pair for DMO to swap.
    /// </summary>
    public class Wiring
    {
        public static Action<int> OnTick;

        public static Func<string, int> OnCount;

        static void Tick(int n) { }

        static int Count(string s) { return s.Length; }

        public static void Wire() { OnTick += Tick; OnCount += Count; }

        public static Action<int> Chain(Action<int> other)
        {
            Action<int> steps = other;
            steps += other;
            steps += Tick;
            steps += other;
            return steps;
        }
    }

    /// <summary>
    /// A lone catch (EHC), and a catch with a finally in one method (EHC, EHR).
    /// </summary>
    public class Guard
    {
        public static int Parse(string s)
        {
            try { return int.Parse(s); }
            catch (FormatException) { return -1; }
        }

        public static string Length(string s)
        {
            string log = "";
            try { log = s.Length.ToString(); }
            catch (NullReferenceException) { log = "null"; }
            finally { log += "!"; }
            return log;
        }
    }

    /// <summary>
    /// Content equality through Equals; no op_Equality, so == compares references.
    /// </summary>
    public class Item
    {
        public string Name;

        public Item(string name) { Name = name; }

        public override bool Equals(object obj)
        {
            Item other = obj as Item;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode() { return Name.GetHashCode(); }
    }

#pragma warning disable 660, 661
    /// <summary>
    /// op_Equality compares contents; Equals is left to compare references.
    /// </summary>
    public class Money
    {
        public int Cents;

        public Money(int cents) { Cents = cents; }

        public static bool operator ==(Money a, Money b) { return a.Cents == b.Cents; }

        public static bool operator !=(Money a, Money b) { return a.Cents != b.Cents; }
    }
#pragma warning restore 660, 661

    /// <summary>
    /// == of two class-typed objects stored to a local, an op_Equality call and an Equals call;
    /// then == of a static method's fifth and sixth parameters, Equals on a Version, whose
    /// op_Equality is in mscorlib, and Equals on an array element (EOC).
    /// </summary>
    public class Comparer
    {
        public static bool Same(Item a, Item b)
        {
            bool same = a == b;
            return same;
        }

        public static bool SameMoney(Money a, Money b) { return a == b; }

        public static bool Equal(Item a, Item b) { return a.Equals(b); }

        public static bool SameOfSix(int a, int b, int c, int d, Item e, Item f)
        {
            bool same = e == f;
            return same;
        }

        public static bool SameVersion(Version a, Version b) { return ((object)a).Equals(b); }

        public static bool EqualFirst(object[] items, object b) { return items[0].Equals(b); }
    }

    /// <summary>
    /// Both constructors for Dog : base("dog") (IPC) and for new Animal() stored to a local (PNC).
    /// </summary>
    public class Animal
    {
        public string Name;

        public Animal() { Name = "animal"; }

        public Animal(string name) { Name = name; }

        public static string Make()
        {
            Animal animal = new Animal();
            return animal.Name;
        }
    }

    public class Dog : Animal
    {
        public Dog() : base("dog") { }
    }

    /// <summary>
    /// Value-type fields set by an instance and by a static initializer (JID).
    /// </summary>
    public class Counter
    {
        public int Start = 5;

        public static int Step = 3;
    }

    public class Bag<T> { }

    /// <summary>
    /// A field set in one constructor's body, which JID reads as an initialiser since the generic
    /// base's constructor call is not told apart, and a field with an initialiser in both (JID).
    /// Its base is a generic instance of a type in this assembly (IPC).
    /// </summary>
    public class Tally : Bag<int>
    {
        public int Max;

        public int Min = 1;

        public Tally() { Max = 9; }

        public Tally(int max) { }
    }

    /// <summary>
    /// An overload with fewer parameters and the same return type, for a method with a catch
    /// (OMR, EHC).
    /// </summary>
    public class Greeter
    {
        public string Greet(string name) { return "Hello " + name; }

        public string Greet(string name, string title)
        {
            try { return "Hello " + title + " " + name; }
            catch (NullReferenceException) { return name; }
        }
    }
}
