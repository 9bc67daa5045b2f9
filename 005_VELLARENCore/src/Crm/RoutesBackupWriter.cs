/*
 * Writes each route to a file as one JSON line and feeds the same bytes into a SHA-256 hash, so a
 * finished backup has a hex checksum of its content. The constructor opens the file and the hash,
 * AddRoute is called per route, and CompleteWrite is called after the last one to flush the file
 * and finalize the digest. Each step runs through SafeHandle, which logs exceptions and reports
 * the affected routes as skipped instead of throwing.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VELLAREN.Core.Crm
{
    public class RoutesBackupWriter : IRoutesBackupWriter, IDisposable
    {
        /// <summary>
        /// Hashed after each JSON line so the digest mirrors the newline that WriteLine appends to
        /// the file.
        /// </summary>
        private static byte[] LINE_SEPARATOR_BYTES = Encoding.UTF8.GetBytes(Environment.NewLine);

        private readonly string filePath;
        private SHA256 sha256;
        private CryptoStream cryptoStream;

        private StreamWriter sw = null;
        /// <summary>
        /// Stays true if hashing a route throws; after that, every later route is skipped and no
        /// checksum is produced.
        /// </summary>
        private bool checksumMismatch = false;
        private int totalRoutes = 0;
        private List<RouteInfo> routesSkipped = new List<RouteInfo>();

        /// <summary>
        /// If the file or hash cannot be created, the error is logged and the fields stay null, so
        /// later calls fail inside SafeHandle and report their routes as skipped.
        /// </summary>
        public RoutesBackupWriter(string filePath)
        {
            this.filePath = filePath;

            SafeHandle(() =>
            {
                sw = new StreamWriter(filePath);
                sha256 = SHA256.Create();
                cryptoStream = new CryptoStream(Stream.Null, sha256, CryptoStreamMode.Write);
            });
        }

        /// <summary>
        /// Passing false disposes nothing, so only an explicit Dispose releases the streams.
        /// </summary>
        ~RoutesBackupWriter()
        {
            Dispose(false);
        }

        public void AddRoute(RouteInfo route)
        {
            // Counted before the attempt, so skipped routes are included in the total that
            // CompleteWrite subtracts from.
            totalRoutes++;
            routesSkipped.AddRange(SafeHandle(
                func: () =>
                {
                    if (checksumMismatch)
                    {
                        Log.Error("Unhandled error on routes backup. We will proceed without restoring route(s) on disconnect.");

                        return new List<RouteInfo>() { route };
                    }

                    string routeJson = JsonConvert.SerializeObject(route);
                    sw.WriteLine(routeJson);
                    // Set before hashing and cleared after, so an exception in between leaves the
                    // flag set because the file and digest may no longer agree.
                    checksumMismatch = true;
                    byte[] dataBytes = Encoding.UTF8.GetBytes(routeJson);
                    cryptoStream.Write(dataBytes, 0, dataBytes.Length);
                    cryptoStream.Write(LINE_SEPARATOR_BYTES, 0, LINE_SEPARATOR_BYTES.Length);
                    checksumMismatch = false;

                    return Enumerable.Empty<RouteInfo>();
                },
                onError: () =>
                {
                    Log.Debug($"Couldn't backup the route {route}. Proceeding without backup.");

                    return new List<RouteInfo>() { route };
                })
            );
        }

        public RoutesBackupResult CompleteWrite()
        {
            return SafeHandle(
                func: () =>
                {
                    // With no routes, or after a hashing failure, no checksum is computed and
                    // nothing counts as written.
                    if (checksumMismatch || totalRoutes == 0)
                    {
                        return new RoutesBackupResult()
                        {
                            RoutesWrittenCount = 0,
                            RoutesSkipped = routesSkipped
                        };
                    }

                    // A failed disk write surfaces here and yields the zero-written onError
                    // result.
                    sw.Flush();
                    cryptoStream.FlushFinalBlock();
                    byte[] hashBytes = sha256.Hash;
                    StringBuilder hashBuilder = new StringBuilder();
                    foreach (byte b in hashBytes)
                    {
                        // Each byte becomes two lowercase hex digits, so the 32-byte hash gives a
                        // 64-character checksum.
                        hashBuilder.Append(b.ToString("x2"));
                    }

                    return new RoutesBackupResult()
                    {
                        RoutesWrittenCount = totalRoutes - routesSkipped.Count(),
                        RoutesSkipped = routesSkipped,
                        Checksum = hashBuilder.ToString()
                    };
                }, onError: () =>
                {
                    return new RoutesBackupResult()
                    {
                        RoutesWrittenCount = 0,
                        RoutesSkipped = routesSkipped
                    };
                });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                SafeHandle(() =>
                {
                    // Any of these fields may be null if the constructor failed.
                    cryptoStream?.Dispose();
                    sha256?.Dispose();
                    sw?.Dispose();
                });
            }
        }

        private void SafeHandle(Action action)
        {
            SafeHandle<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Runs func; on any exception it logs the error and returns onError's result, or
        /// default(T) if no onError is given.
        /// </summary>
        private T SafeHandle<T>(Func<T> func, Func<T> onError = null)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                Log.Error("Unhandled error on routes backup. We will proceed without restoring route(s) on disconnect.", ex);

                return onError != null ? onError() : default(T);
            }
        }
    }
}
