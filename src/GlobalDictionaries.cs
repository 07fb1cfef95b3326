/*
 * Holds process-wide static state shared by service calls: the ids of applications being
 * processed, one lazily created workflow context per user id, and an append-only text log. The
 * synchronized methods are static, so they all lock on the class type, and context lookup and log
 * writes never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AsyncHandlerService
{
    public static class GlobalDictionaries
    {
        /// <summary>
        /// The list is not synchronized itself, so callers lock on the list object. An id added
        /// twice stays present until both copies are removed.
        /// </summary>
        public static List<Guid> Apps = new List<Guid>();
        static Dictionary<Guid, Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext> Contexts = new Dictionary<Guid, Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext>();
        /// <summary>
        /// A context is created on a user's first request and kept for the life of the process, so
        /// later calls by that user share one instance.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext GetContext(Guid userId)
        {
            if (Contexts.ContainsKey(userId))
                return Contexts[userId];
            else
            {
                var context = new Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext(new Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContextData(Guid.Empty, userId), new Intersoft.CISSA.DataAccessLayer.Model.Context.DataContext());
                Contexts.Add(userId, context);
                return context;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void WriteLog(string text)
        {
            // The log is opened in append mode and closed on each write.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter("c://CissaFiles//AsyncHandlerService.log", true))
            {
                sw.WriteLine(text);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void WriteLog(Exception ex)
        {
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter("c://CissaFiles//AsyncHandlerService.log", true))
            {
                sw.WriteLine("--[" + DateTime.Now.ToString() + "] Error \"" + ex.Message + "\" from target: " + ex.TargetSite.Name + "; stacktrace: " + ex.StackTrace + ";");
            }
        }
    }
}
