/*
 * Checks Registerable's holder counting and RegisterableManager's lookup and lifetime through two
 * small subclasses. Resource only flags its own disposal, and ResourceManager builds a Resource
 * from a name and finds an existing one by name. A resource is disposed when its last holder
 * releases it, and the manager then stops tracking it. The last test covers how
 * InitializationResult.Add merges the Ok flag and the messages.
 */
using System;
using System.Collections.Generic;
using Registerable;
using Xunit;

namespace Tests
{
    public class RegisterableTests
    {
        class Resource : Registerable.Registerable
        {
            public string Name;
            public bool Disposed;

            public Resource(string name)
            {
                this.Name = name;
            }

            /// <summary>
            /// Only a flag, so the tests can see whether and when the base class disposes the
            /// resource.
            /// </summary>
            public override void Dispose()
            {
                this.Disposed = true;
            }
        }

        class ResourceManager : RegisterableManager<Resource>
        {
            /// <summary>
            /// The name that Get passes after its predicate is read here as the first parameter.
            /// </summary>
            protected override Resource CreateNewRegisterable(object[] constructorParameters)
            {
                return new Resource((string)constructorParameters[0]);
            }

            public Resource Get(string name, object holder)
            {
                // No resource is handed in, so Request must either find one matching the name or
                // create one.
                return Request(null, holder, r => r.Name == name, name);
            }

            public Resource Hold(Resource resource, object holder)
            {
                // With no predicate, the given resource is tracked and held for the holder.
                return Request(resource, holder, null);
            }
        }

        [Fact]
        public void LastReleaseRaisesBeforDisposeThenDisposes()
        {
            var resource = new Resource("a");
            var holderA = new object();
            var holderB = new object();
            // Starts true so the assertion below fails unless the event actually ran and saw the
            // resource not yet disposed.
            bool disposedAtEvent = true;
            int events = 0;
            resource.BeforDispose += (s, e) => { events++; disposedAtEvent = resource.Disposed; };

            Assert.True(resource.Register(holderA));
            Assert.True(resource.Register(holderB));
            // The same holder again is refused, and the count stays at 2.
            Assert.False(resource.Register(holderA));
            Assert.Equal(2, resource.Registereds.Count);

            // Releasing a holder that never registered returns false and changes nothing.
            Assert.False(resource.Release(new object()));
            Assert.True(resource.Release(holderA));
            Assert.False(resource.Disposed);
            Assert.Equal(0, events);

            Assert.True(resource.Release(holderB));
            Assert.Equal(1, events);
            // BeforDispose ran once, before Dispose set the flag.
            Assert.False(disposedAtEvent);
            Assert.True(resource.Disposed);
        }

        [Fact]
        public void ManagerReusesFindsCreatesAndForgetsDisposed()
        {
            var manager = new ResourceManager();
            var holderA = new object();
            var holderB = new object();

            Resource a1 = manager.Get("a", holderA);
            Resource a2 = manager.Get("a", holderB);
            Resource b = manager.Get("b", holderA);

            // The same name gives the same instance, now held by both holders.
            Assert.Same(a1, a2);
            Assert.NotSame(a1, b);
            Assert.Equal(2, manager.Registrables.Count);

            a1.Release(holderA);
            a1.Release(holderB);
            Assert.True(a1.Disposed);
            // After the last release the manager forgets the disposed resource and keeps only b.
            Assert.Equal(new[] { b }, manager.Registrables);

            // A disposed resource is not reused: the name creates a new one.
            Resource a3 = manager.Get("a", holderA);
            Assert.NotSame(a1, a3);
            Assert.False(a3.Disposed);

            // A resource handed in is tracked once and held for each holder.
            var c = new Resource("c");
            Assert.Same(c, manager.Hold(c, holderA));
            Assert.Same(c, manager.Hold(c, holderB));
            Assert.Equal(2, c.Registereds.Count);
            // A Get with a null holder still finds the handed-in resource by its name.
            Assert.Same(c, manager.Get("c", null));
            c.Release(holderA);
            c.Release(holderB);
            Assert.DoesNotContain(c, manager.Registrables);
        }

        [Fact]
        public void InitializationResultAddMergesOkAndMessages()
        {
            var result = new InitializationResult();
            var good = new InitializationResult();
            good.ProblemMessages.Add("first;");
            // A new result is Ok, so only this one carries Ok = false.
            var bad = new InitializationResult { Ok = false };
            bad.ProblemMessages.Add("second");

            result.Add(good);
            Assert.True(result.Ok);
            result.Add(bad);
            // A null result is skipped, and an empty one adds nothing.
            result.Add(null);
            result.Add(new InitializationResult());

            Assert.False(result.Ok);
            Assert.Equal(new List<string> { "first;", "second" }, result.ProblemMessages);
            // ToString joins the messages with no separator, so "first;" keeps its own semicolon.
            Assert.Equal("first;second", result.ToString());
        }
    }
}
