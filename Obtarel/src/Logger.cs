/*
 * Changes log4net logging levels at run time, either for all loggers in every repository or for
 * one given logger, and hands out log4net loggers by type. Level names are resolved through each
 * repository's level map, and every repository is cast to Hierarchy.
 */
using System;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace Obtarel
{
    public static class Logger
    {
        public static void SetGlobalLoggingLevel(string level)
        {
            // Update all loggers
            foreach (var repository in LogManager.GetAllRepositories())
            {
                // The repository threshold and each logger's level are both set, because the
                // threshold filters events before logger levels apply.
                repository.Threshold = repository.LevelMap[level];
                var hierarchy = (Hierarchy)repository;
                foreach (var innerLogger in hierarchy.GetCurrentLoggers())
                {
                    ((log4net.Repository.Hierarchy.Logger)innerLogger).Level = hierarchy.LevelMap[level];
                }
            }
            // The root logger is kept apart from the named loggers listed above, so it is set
            // separately, and only in the default repository.
            var rootRepositoryHierarchy = (Hierarchy)LogManager.GetRepository();
            rootRepositoryHierarchy.Root.Level = rootRepositoryHierarchy.LevelMap[level];
        }
        public static void SetLogLevel(ILogger logger, string level)
        {
            foreach (var repository in LogManager.GetAllRepositories())
            {
                var hierarchy = (Hierarchy)repository;
                foreach (var innerLogger in hierarchy.GetCurrentLoggers())
                {
                    // Reference comparison: only the identical logger object changes, and nothing
                    // changes if it is not found.
                    if (innerLogger == logger)
                    {
                        ((log4net.Repository.Hierarchy.Logger)innerLogger).Level = hierarchy.LevelMap[level];
                    }
                }
            }
        }

        public static ILog GetLogger(Type t)
        {
            return LogManager.GetLogger(t);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static ILog Get<T>()
        {
            return LogManager.GetLogger(typeof(T));
        }
    }
}
