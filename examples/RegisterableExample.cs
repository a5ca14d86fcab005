/*
 * Shows a manager subclass creating SharedFile objects matched by path: two holders open the same
 * path, and the run prints whether they got one instance, its holder count, and the manager's
 * tracked count after each release.
 */
using System;
using Registerable;

namespace Examples
{
    /// <summary>
    /// A manager hands one shared resource to two holders; it is disposed after both release it.
    /// </summary>
    static class RegisterableExample
    {
        class SharedFile : Registerable.Registerable
        {
            public readonly string Path;

            public SharedFile(string path)
            {
                this.Path = path;
                Console.WriteLine("opened " + path);
            }

            /// <summary>
            /// Only prints; no file is actually opened or held.
            /// </summary>
            public override void Dispose()
            {
                Console.WriteLine("disposed " + this.Path);
            }
        }

        class SharedFileManager : RegisterableManager<SharedFile>
        {
            protected override SharedFile CreateNewRegisterable(object[] constructorParameters)
            {
                // Expects the path as the first parameter, as Open passes it last to Request.
                return new SharedFile((string)constructorParameters[0]);
            }

            public SharedFile Open(string path, object holder)
            {
                // The predicate matches an existing SharedFile by path.
                return Request(null, holder, f => f.Path == path, path);
            }
        }

        public static void Run(string[] args)
        {
            var manager = new SharedFileManager();
            object first = "first holder", second = "second holder";
            SharedFile a = manager.Open("song.wav", first);
            SharedFile b = manager.Open("song.wav", second);
            Console.WriteLine("same instance for both holders: " + ReferenceEquals(a, b) + ", holders: " + a.Registereds.Count);
            // Attached before the releases so its message can appear when BeforDispose fires.
            a.BeforDispose += (s, e) => Console.WriteLine("last holder gone");
            a.Release(first);
            Console.WriteLine("released by first holder, tracked: " + manager.Registrables.Count);
            b.Release(second);
            Console.WriteLine("released by second holder, tracked: " + manager.Registrables.Count);
        }
    }
}
