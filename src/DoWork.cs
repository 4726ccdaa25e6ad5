/*
 * Refreshes a query builder's metadata on a background thread and reports progress and
 * cancellation through a BuildQueryProgress object. Go builds the worker and starts RunThread. The
 * worker's constructor first hooks CheckStatus to the metadata container's object-added event and
 * stamps the start time. As objects load, CheckStatus checks for cancellation and posts a status
 * line no more than about once a second, each time resetting the shared timestamp. RunThread ends
 * by calling RunComplete, after calling setErrored on failure.
 */
using System;
using System.Linq;
using System.Threading;
using ActiveDatabaseSoftware.ActiveQueryBuilder;

namespace TaldaRio
{
    class DoWork
    {
        BuildQueryProgress m_P;
        /// <summary>
        /// Seconds since the Unix epoch of the last status update, or of construction; RunThread
        /// and CheckStatus share it to pace updates.
        /// </summary>
        double my_start_time;
        QueryBuilder m_QB;

        void RunThread()
        {
            try
            {
                m_QB.RefreshMetadata();
            }
            catch (Exception e)
            {
                // This provider message about missing foreign-key schema support is ignored, so
                // setErrored is not called and the refresh still completes normally.
                if (!e.Message.Contains("The Foreign_Keys OleDbSchemaGuid is not a supported schema"))
                {
                    m_P.setErrored();
                }
            }
            finally
            {
                double end_time=DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                while (end_time - my_start_time <= 1)  // Slow things down, because the rest of the code makes an assumption
                {
                    end_time = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                }
                m_P.RunComplete();
            }
        }
        void CheckStatus(MetadataContainer sender, MetadataObject metadataObject)
        {
            double end_time = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            if (end_time - my_start_time > 1)
            {
                if (m_P.bCancelled)
                {
                    // Cancellation is checked only when a status update is due, so it can lag by
                    // up to about a second of loading.
                    throw new AstException("User cancelled on table:" + metadataObject.NameStr);
                }
                m_P.setStatus("Loading Table "+metadataObject.NameStr);
                my_start_time = end_time;
            }
        }

        DoWork(BuildQueryProgress p, QueryBuilder qb)
        {
            m_P = p;
            m_QB = qb;
            m_QB.MetadataContainer.MetadataObjectAdded += new MetadataObjectEventHandler(CheckStatus);
            my_start_time = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }
        public static void Go(BuildQueryProgress p, QueryBuilder qb)
        {
            DoWork d = new DoWork(p, qb);

            Thread t = new Thread(new ThreadStart(d.RunThread));
            t.Start();
        }
    }
}
