/*
 * Maps a store kind name, compared case-insensitively, to a function that builds an IFileStore for
 * a StorageEndpoint. The built-in webdav and s3 entries are added lazily the first time any member
 * takes the lock on _sync. Register, IsRegistered, RegisteredKinds and Create all go through that
 * one lock. Create looks the factory up under the lock but calls it outside.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// Builds the right store for an endpoint.
    /// </summary>
    public static class FileStoreFactory
    {
        private static readonly object _sync = new object();
        private static readonly Dictionary<string, Func<StorageEndpoint, IFileStore>> _factories =
            new Dictionary<string, Func<StorageEndpoint, IFileStore>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Read and set only inside the lock, so the built-ins are added once.
        /// </summary>
        private static bool _builtInsRegistered;

        public static void Register(string kind, Func<StorageEndpoint, IFileStore> factory)
        {
            if (string.IsNullOrWhiteSpace(kind))
            {
                throw new ArgumentException("A store kind is required.", nameof(kind));
            }
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            lock (_sync)
            {
                // Built-ins are added before the new entry, so registering "webdav" or "s3"
                // replaces the built-in instead of being overwritten by it later.
                EnsureBuiltIns();
                _factories[kind] = factory;
            }
        }

        /// <summary>True when a store implementation is registered for <paramref name="kind"/>.</summary>
        public static bool IsRegistered(string kind)
        {
            if (string.IsNullOrWhiteSpace(kind))
            {
                return false;
            }
            lock (_sync)
            {
                EnsureBuiltIns();
                return _factories.ContainsKey(kind);
            }
        }

        public static IReadOnlyCollection<string> RegisteredKinds
        {
            get
            {
                lock (_sync)
                {
                    EnsureBuiltIns();
                    // Returns a copy, so callers can enumerate it while other threads register
                    // kinds.
                    return new List<string>(_factories.Keys);
                }
            }
        }

        public static IFileStore Create(StorageEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            Func<StorageEndpoint, IFileStore> factory;
            lock (_sync)
            {
                EnsureBuiltIns();
                // A null Kind is looked up as the empty string, which Register never accepts, so
                // it ends in NotSupportedException.
                _factories.TryGetValue(endpoint.Kind ?? string.Empty, out factory);
            }

            if (factory == null)
            {
                throw new NotSupportedException("No storage implementation is registered for '" + endpoint.Kind + "'.");
            }
            // Runs outside the lock, so a slow factory does not hold up other callers of this
            // class.
            return factory(endpoint);
        }

        public static IFileStore CreateForLocalPath(string path)
        {
            // Goes through Create, so it throws NotSupportedException if the local endpoint's kind
            // has no registration.
            return Create(StorageEndpoint.ForLocalPath(path));
        }

        private static void EnsureBuiltIns()
        {
            if (_builtInsRegistered)
            {
                return;
            }
            _builtInsRegistered = true;

            _factories["webdav"] = e => new WebDavFileStore(e);
            // An endpoint without a bucket name gets S3ServiceFileStore and one with a bucket gets
            // S3FileStore; the cast gives both branches of the conditional a common type.
            _factories["s3"] = e => string.IsNullOrWhiteSpace(e.BucketName)
                ? (IFileStore) new S3ServiceFileStore(e)
                : new S3FileStore(e);
        }
    }
}
