/*
 * Holds the NUnit cases run against Samples.dll and each of its mutants. Because every case checks
 * several methods, a change to any one of them fails the whole case.
 */
using NUnit.Framework;

namespace Samples.Tests
{
    /// <summary>
    /// Add(2, 2) is the same with * as with +, so that mutant stays alive; the rest are noticed.
    /// </summary>
    [TestFixture]
    public class SamplesTests
    {
        [Test]
        public void Calculator()
        {
            // A subtraction mutant gives 0 and fails here, while multiplication gives 4 and
            // passes.
            Assert.AreEqual(4, Samples.Calculator.Add(2, 2));
            Assert.AreEqual(12, Samples.Calculator.Shift(3));
            Assert.IsTrue(Samples.Calculator.IsLess(1, 2));
            // 5 | 3 is 101 | 011, which is 111, or 7.
            Assert.AreEqual(7, Samples.Calculator.Mask(5, 3));
        }

        [Test]
        public void Delegates()
        {
            Publisher publisher = new Publisher();
            Subscriber subscriber = new Subscriber();
            subscriber.Subscribe(publisher);
            publisher.Raise();
            // Only OnChanged sets "changed". A handler swapped for OnOther would leave "other".
            Assert.AreEqual("changed", subscriber.Seen);
            Assert.AreEqual("HEY", Converter.Shout());
            // Log starts as "0", First appends "1" and Second appends "2", so the order matters.
            Assert.AreEqual("012", Pipeline.Run("0"));
        }

        [Test]
        public void Handlers()
        {
            Assert.AreEqual(-1, Guard.Parse("x"));
            // Null is caught as "null", and the finally block then appends "!".
            Assert.AreEqual("null!", Guard.Length(null));
        }

        [Test]
        public void Equality()
        {
            // Item has no == operator, so two distinct objects compare unequal.
            Assert.IsFalse(Comparer.Same(new Item("a"), new Item("a")));
            Assert.IsTrue(Comparer.SameMoney(new Money(1), new Money(1)));
            Assert.IsTrue(Comparer.Equal(new Item("a"), new Item("a")));
        }

        [Test]
        public void Construction()
        {
            Assert.AreEqual("dog", new Dog().Name);
            Assert.AreEqual("animal", Animal.Make());
            Assert.AreEqual(5, new Counter().Start);
            Assert.AreEqual(3, Counter.Step);
            // Only the two-argument overload adds the title.
            Assert.AreEqual("Hello Dr Who", new Greeter().Greet("Who", "Dr"));
        }
    }
}
