// Stand-in for SoftPro's Select client SDK and Select server, which can't be had here.
// It holds only the members Program.cs calls: signing in offers the one profile "Default",
// and a bundle is read as a zip archive, one progress report an entry. No network, no storage.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using SoftPro.ClientModel;
using SoftPro.Select.Client.Bundles;

namespace SoftPro.ClientModel
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(string message, int value)
        {
            Message = message;
            Value = value;
        }

        public string Message { get; }
        public int Value { get; }
    }
}

namespace SoftPro.Select.Client
{
    public class Profile
    {
        public Profile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public override string ToString() => Path;
    }

    public class ChooseProfileEventArgs : EventArgs
    {
        public ChooseProfileEventArgs(IEnumerable<Profile> availableProfiles)
        {
            AvailableProfiles = availableProfiles;
        }

        public IEnumerable<Profile> AvailableProfiles { get; }
        public Profile SelectedProfile { get; set; }
    }

    public class SelectServer : IDisposable
    {
        private bool authenticated;

        public SelectServer(Uri uri)
        {
        }

        public event EventHandler<ChooseProfileEventArgs> ChooseProfile;

        public bool TryAuthenticate(out string message)
        {
            var e = new ChooseProfileEventArgs(new[] { new Profile("Default") });
            ChooseProfile?.Invoke(this, e);
            authenticated = e.SelectedProfile != null;
            message = authenticated ? "" : "No profile was chosen.";
            return authenticated;
        }

        public void EnsureAuthenticated()
        {
            if (!authenticated)
            {
                throw new InvalidOperationException("Not authenticated.");
            }
        }

        public T GetService<T>() where T : class => new BundleManager() as T;

        public void Dispose()
        {
        }
    }
}

namespace SoftPro.Select.Client.Bundles
{
    public interface IBundleManager
    {
        Task InstallAsync(Stream bundle, IProgress<ProgressEventArgs> progress, CancellationToken cancellationToken);
    }

    class BundleManager : IBundleManager
    {
        public Task InstallAsync(Stream bundle, IProgress<ProgressEventArgs> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                using (var archive = new ZipArchive(bundle, ZipArchiveMode.Read))
                {
                    for (int i = 0; i < archive.Entries.Count; i++)
                    {
                        using (var entry = archive.Entries[i].Open())
                        {
                            entry.CopyTo(Stream.Null);
                        }
                        progress.Report(new ProgressEventArgs(archive.Entries[i].FullName, (i + 1) * 100 / archive.Entries.Count));
                    }
                }
            }, cancellationToken);
        }
    }
}
