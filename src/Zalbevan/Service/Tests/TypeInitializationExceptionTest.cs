/*
 * Runs a series of construction checks and reports whether all of them passed. RunTestAsync awaits
 * four steps in order: dependency access, a trivial Task.Run, two client constructions and a
 * handler construction, logging before each step. The first exception stops the series, is logged
 * through LogExceptionDetails and turns the result into false. Each step wraps its own failures in
 * TypeInitializationException with a step-specific message, lets that type pass unchanged and
 * wraps anything else in a plain Exception. All log text comes from StringResolver by key.
 */
using System;
using System.Threading.Tasks;

#pragma warning disable CS1591

namespace Zalbevan.Service.Tests
{
    public static class TypeInitializationExceptionTest
    {
        /// <summary>
        /// Returns true only when all four steps finish without throwing. No exception escapes,
        /// because the catch turns every failure into a logged false.
        /// </summary>
        public static async Task<bool> RunTestAsync()
        {
            try
            {
                Log.Trace(StringResolver.GetString(53283));
                await TestDependencyLoading();

                Log.Trace(StringResolver.GetString(53355));
                await TestStaticInitialization();

                Log.Trace(StringResolver.GetString(57279));
                await TestGarlanixLocalClientInitialization();

                Log.Trace(StringResolver.GetString(57230));
                await TestAsyncHandlerInitialization();

                Log.Trace(StringResolver.GetString(57309));

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringResolver.GetString(57186));
                LogExceptionDetails(ex);
                return false;
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion on the caller's thread. Any failure is
        /// stored in the returned task and rethrown by the await in RunTestAsync.
        /// </summary>
        private static async Task TestDependencyLoading()
        {
            try
            {
                Log.Trace(StringResolver.GetString(56339));
                try
                {
                    // Reading this static property runs ServiceStrings' static initializer if it
                    // has not run yet. An exception from that initializer is caught just below.
                    string serverName = ServiceStrings.MessageServerName;
                    Log.Trace(StringResolver.GetString(56248) + serverName);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, StringResolver.GetString(51058));
                    throw new TypeInitializationException(StringResolver.GetString(50875), ex);
                }

                Log.Trace(StringResolver.GetString(50858));
                try
                {
                    Tracer.Trace(StringResolver.GetString(50888));
                    Log.Trace(StringResolver.GetString(50812));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, StringResolver.GetString(50784));
                    throw new TypeInitializationException(StringResolver.GetString(50759), ex);
                }

                Log.Trace(StringResolver.GetString(50622));
                try
                {
                    // The instance is discarded, because only its construction is being checked.
                    new AnyObjectJsonSerializerSettings();
                    Log.Trace(StringResolver.GetString(50567));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, StringResolver.GetString(50643));
                    throw new TypeInitializationException(StringResolver.GetString(50448), ex);
                }
            }
            catch (TypeInitializationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception(StringResolver.GetString(50544), ex);
            }
        }

        private static async Task TestStaticInitialization()
        {
            // Only logs from a thread-pool thread and checks nothing else, so this step can fail
            // only if logging throws.
            await Task.Run(() =>
            {
                Log.Trace(StringResolver.GetString(56744));
            });
        }

        private static async Task TestGarlanixLocalClientInitialization()
        {
            try
            {
                Log.Trace(StringResolver.GetString(56559));

                // Declared outside the try so that finally can reach it. If the constructor
                // throws, the variable stays null and the null-conditional call skips Dispose.
                GarlanixLocalClient firstClient = null;
                try
                {
                    firstClient = new GarlanixLocalClient();
                    Log.Trace(StringResolver.GetString(56427));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, StringResolver.GetString(56210));
                    throw new TypeInitializationException(StringResolver.GetString(56111), ex);
                }
                finally
                {
                    firstClient?.Dispose();
                }

                Log.Trace(StringResolver.GetString(56154));

                // Builds a second client after the first one has been disposed. The using block
                // disposes it even when the trace call throws.
                try
                {
                    using (var client = new GarlanixLocalClient())
                    {
                        Log.Trace(StringResolver.GetString(55952));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, StringResolver.GetString(56035));
                    throw new TypeInitializationException(StringResolver.GetString(55858), ex);
                }
            }
            catch (TypeInitializationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception(StringResolver.GetString(49652), ex);
            }
        }

        private static async Task TestAsyncHandlerInitialization()
        {
            try
            {
                Log.Trace(StringResolver.GetString(56972));

                // Create a test instance with memory streams
                using (var inputStream = new System.IO.MemoryStream())
                using (var outputStream = new System.IO.MemoryStream())
                {
                    using (var localClient = new GarlanixLocalClient())
                    {
                        // Follows the same pattern as firstClient: if construction throws, the
                        // handler stays null and is not disposed.
                        AsyncNativeMessagingHandler handler = null;
                        try
                        {
                            // The queue size, batch size and batch delay come from the constant
                            // table. A missing index or an absent Int32 table throws here and is
                            // reported as a handler failure.
                            handler = new AsyncNativeMessagingHandler(
                                localClient,
                                inputStream,
                                outputStream,
                                maxQueueSize: ConstantData.GetInt32(37),
                                batchSize: ConstantData.GetInt32(43),
                                batchDelayMs: ConstantData.GetInt32(39));

                            Log.Trace(StringResolver.GetString(56857));
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, StringResolver.GetString(56930));
                            throw new TypeInitializationException(StringResolver.GetString(56744), ex);
                        }
                        finally
                        {
                            // The handler is disposed before localClient and the two streams.
                            // Nested using blocks dispose from the inside out, so the order is
                            // handler, client, output stream, input stream.
                            handler?.Dispose();
                        }
                    }
                }
            }
            catch (TypeInitializationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception(StringResolver.GetString(56716), ex);
            }
        }

        /// <summary>
        /// Logs the exception's type, message and stack trace, then every assembly loaded in the
        /// current AppDomain. Inner exception details are logged only when the top exception is a
        /// TypeInitializationException. For the plain Exception wrappers, only the outer exception
        /// is described.
        /// </summary>
        private static void LogExceptionDetails(Exception exception)
        {
            Log.Error(StringResolver.GetString(53182));
            Log.Error(StringResolver.GetString(53051) + exception.GetType().FullName);
            Log.Error(StringResolver.GetString(53220) + exception.Message);

            // Get inner exception if it's a TypeInitializationException
            var typeInitEx = exception as TypeInitializationException;
            if (typeInitEx != null)
            {
                Log.Error(StringResolver.GetString(53144) + typeInitEx.TypeName);
                if (typeInitEx.InnerException != null)
                {
                    Log.Error(StringResolver.GetString(53205) + typeInitEx.InnerException.GetType().FullName);
                    Log.Error(StringResolver.GetString(53131) + typeInitEx.InnerException.Message);
                    Log.Error(StringResolver.GetString(53027) + typeInitEx.InnerException.StackTrace);
                }
            }

            Log.Error(StringResolver.GetString(53112) + exception.StackTrace);

            // Log loaded assemblies
            Log.Error(StringResolver.GetString(53093));
            // Takes a snapshot of the assemblies loaded at this moment. Assemblies loaded later
            // are not listed.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];
                // Location can throw for some assemblies, such as dynamic ones on .NET Framework.
                // The catch logs the error message instead, so one assembly cannot stop the rest
                // of the listing.
                try
                {
                    Log.Error(StringResolver.GetString(53063) + assembly.FullName + StringResolver.GetString(52927) + assembly.Location);
                }
                catch (Exception ex)
                {
                    Log.Error(StringResolver.GetString(53063) + assembly.FullName + StringResolver.GetString(52909) + ex.Message);
                }
            }
        }
    }
}
