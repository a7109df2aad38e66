/*
 * Keeps the current errors and warnings of a tree of subsystems. Each instance has its own Guid.
 * Setting Error or Warning stores the event under that Guid in the instance's own list, raises
 * OnEvent, and passes the same event and Guid up to Parent, so a root holds the latest error and
 * warning of every descendant. Clearing follows the same path by Guid. Every change runs through
 * syncCall, which posts it to the SynchronizationContext captured at construction or copied from
 * the parent, so lists and handlers are touched on that one thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading;

namespace LE.Model
{
    /**
     * Report the system level of errors and warnings.
     * 
     * This implementation is hierarchical and reports to a main parent.
     */
    public class SubsystemStatus {

       
        public enum EventClass
        {
            console, scene, dmxout, formula, wii, midi, board ,webJams, artnet, tuoi, oscOut, licence, video
        };

        /// <summary>
        /// Only error and warning events are kept in the lists; info and internalError events are
        /// still raised and forwarded but never stored.
        /// </summary>
        public enum EventLevel
        {
            info, warning, error, internalError
        }

        public delegate void OnEventHandler(Event e);
        public delegate void OnEventClearedHandler(Event e);

        /// <summary>
        /// A new Event starts at level error, though the Error and Warning setters overwrite the
        /// level anyway.
        /// </summary>
        public class  Event
        {
            private string m_title;
            private string m_description;
            private Exception m_exception;
            private EventClass m_class;
            private EventLevel m_level = EventLevel.error;

            public Event()
            {
            }

            public Event(EventClass c, string title, Exception e)
            {
                m_class = c;
                m_title = title;
                m_exception = e;
            }

            public Event(EventClass c, string title, string description)
            {
                m_class = c;
                m_title = title;
                m_description = description;
            }

            public string Title
            {
                get
                {
                    return m_title;
                }
                set
                {
                    m_title = value;
                }
            }

            public string Description
            {
                get
                {
                    return m_description;
                }
                set
                {
                    m_description = value;
                }
            }

            public Exception Exception
            {
                get
                {
                    return m_exception;
                }
                set
                {
                    m_exception = value;
                }
            }

            public EventLevel Level
            {
                get
                {
                    return m_level;
                }
                set
                {
                    m_level = value;
                }
            }

            public EventClass Class
            {
                get
                {
                    return m_class;
                }
                set
                {
                    m_class = value;
                }
            }

            /// <summary>
            /// Example: a formula event titled 'Bad value%%x' with description 'Check input'
            /// becomes 'Bad value. Check input', followed by the exception chain when one is
            /// attached.
            /// </summary>
            public override string ToString()
            {
                string r = Title;

                if (Class == EventClass.formula)
                {
                    // remove formula location
                    int index = r.IndexOf("%%");
                    if (index != -1)
                    {
                        r = r.Substring(0, index);
                    }
                }

                if (!r.EndsWith("."))
                {
                    r += ".";
                }

                if ((Description != null) && (Description.Length > 0))
                {
                    r += " " + Description;
                }

                if (Exception != null)
                {
                    r += "\r" + formatException(Exception);
                }

                return r;
            }

            /// <summary>
            /// Walks the InnerException chain from outermost to innermost, ending each message with
            /// a carriage return, so an outer 'A' wrapping 'B' gives 'A\rB\r'.
            /// </summary>
            public string formatException(Exception e)
            {
                string r = "";

                while (e != null)
                {
                    r += e.Message + "\r";
                    e = e.InnerException;
                }

                return r;
            }
        }



        /// <summary>
        /// Captured from the creating thread and replaced by the parent's when Parent is set, so a
        /// whole tree shares one context and thread.
        /// </summary>
        private SynchronizationContext? m_syncContext;
        private Thread? m_syncThread;
        /// <summary>
        /// Set synchronously by the Error and Warning setters, even when the list update is posted;
        /// clearError and clearWarning use it to skip the round trip when nothing was raised.
        /// </summary>
        bool m_hasError;
        bool m_hasWarning;
        /// <summary>
        /// Key of this subsystem's own entries, both in its lists and in every ancestor's lists.
        /// </summary>
        Guid m_id;
        SubsystemStatus? m_parent;
        /// <summary>
        /// Keyed by the Guid of the subsystem that raised each event, this one or any descendant,
        /// so each list holds at most one event per subsystem; SortedList orders the events by
        /// Guid, not by time.
        /// </summary>
        SortedList<Guid, Event> m_errors = new SortedList<Guid, Event>();
        SortedList<Guid, Event> m_warnings = new SortedList<Guid, Event>();
        public event OnEventHandler OnEvent;
        public event OnEventClearedHandler OnEventCleared;

        public SubsystemStatus()
        {
            m_syncContext = SynchronizationContext.Current;
            m_syncThread = Thread.CurrentThread;
            m_id = Guid.NewGuid();
        }

        public SubsystemStatus Parent
        {
            get
            {
                return m_parent;
            }
            // Reads the parent's context, so assigning null throws; events already stored here are
            // not moved to the new parent.
            set
            {
                m_parent = value;
                m_syncContext = m_parent.m_syncContext;
                m_syncThread = m_parent.m_syncThread;
            }
        }

        /// <summary>
        /// Counts descendants' errors as well as this subsystem's own.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return m_errors.Count > 0;
            }
        }

        /// <summary>
        /// Returns only the error raised by this subsystem itself, or null; Errors lists the
        /// descendants' errors too.
        /// </summary>
        public Event Error
        {
            get
            {
                if(m_errors.ContainsKey(m_id))
                {
                    return m_errors[m_id];
                }
                else
                {
                    return null;
                }
            }
            // When called off the context's thread, the list update is posted, so HasErrors may
            // still read false right after this returns.
            set
            {
                m_hasError = true;
                value.Level = EventLevel.error;
                onChildEvent(m_id, value);
            }
        }

        public bool HasWarnings
        {
            get
            {
                return m_warnings.Count > 0;
            }
        }

        public bool HasWarningsOfClass(EventClass c)
        {
            foreach (Event e in m_warnings.Values)
            {
                if (e.Class == c)
                {
                    return true;
                }
            }
            return false;
        }

        public List<Event> getWarningsOfClass(EventClass c)
        {
            List<Event> list = new List<Event>();
            foreach (Event e in m_warnings.Values)
            {
                if (e.Class == c)
                {
                    list.Add(e);
                }
            }
            return list;
        }

        /// <summary>
        /// When the update is posted, the error may be recorded only after the exception has
        /// already left this method.
        /// </summary>
        public void setErrorAndThrow(Event e)
        {
            this.Error = e;
            throw new Exception(e.Title, e.Exception);
        }

        public Event Warning
        {
            get
            {
                if (m_warnings.ContainsKey(m_id))
                {
                    return m_warnings[m_id];
                }
                else
                {
                    return null;
                }
            }
            set
            {
                m_hasWarning = true;
                value.Level = EventLevel.warning;
                onChildEvent(m_id, value);
            }
        }

        public void clear()
        {
            clearError();
            clearWarning();
        }

        /// <summary>
        /// Removes only this subsystem's own error, here and in every ancestor; descendants' errors
        /// stay.
        /// </summary>
        public void clearError()
        {
            if (!m_hasError)
            {
                return;
            }
            m_hasError = false;
            onChildEventCleared(m_id, EventLevel.error);
        }

        public void clearWarning()
        {
            if (!m_hasWarning)
            {
                return;
            }
            m_hasWarning = false;
            onChildEventCleared(m_id, EventLevel.warning);
        }

        public IList<Event> Errors
        {

            get
            {
                return m_errors.Values;
            }
        }

        public IList<Event> Warnings
        {

            get
            {
                return m_warnings.Values;
            }
        }

        /// <summary>
        /// Lists errors, then warnings, each followed by a blank line and in Guid order; returns
        /// 'ok' when both lists are empty.
        /// </summary>
        public override string ToString()
        {
            string r = "";
            if (HasErrors)
            {
                for (int i = 0; i < m_errors.Count; i++)
                {
                    r += Errors[i].ToString() + "\r\r";
                }
            }
            if (HasWarnings)
            {
                for (int i = 0; i < m_warnings.Count; i++)
                {
                    r += Warnings[i].ToString() + "\r\r";
                }
            }
            if (r == "")
            {
                return "ok";
            }
            else
            {
                return r;
            }
        }

        public void onChildEventCleared(Guid childId, EventLevel level)
        {
            syncCall(delegate(object o)
            {
                onEventCleared(childId, level);
            });
        }


        public void onChildEvent(Guid childId, Event e)
        {
            if (e == null)
            {
                throw new Exception("The event must not be null");
            }
            syncCall(delegate(object o)
            {
                onEvent(childId, e);
            });
        }

        /// <summary>
        /// Removing an existing entry first lets a repeated event for the same Guid replace the old
        /// one, instead of Add throwing on a duplicate key.
        /// </summary>
        private void onEvent(Guid childId, Event e)
        {
            SortedList<Guid, Event>? list = getListForLevel(e.Level);
            if (list != null)
            {
                if (list.ContainsKey(childId))
                {
                    list.Remove(childId);
                }
                list.Add(childId, e);
            }
            if (OnEvent != null)
            {
                OnEvent(e);
            }
            // The parent goes through its own onChildEvent and syncCall but keeps the child's
            // Guid, so each ancestor stores the event under the id of the subsystem that raised
            // it.
            if (Parent != null)
            {
                Parent.onChildEvent(childId, e);
            }
        }

        private void onEventCleared(Guid childId, EventLevel level)
        {
            SortedList<Guid, Event>? list = getListForLevel(level);
            if ((list != null) && (list.ContainsKey(childId)))
            {
                Event e = list[childId];
                list.Remove(childId);
                // OnEventCleared fires only where an entry existed, but the clear is forwarded to
                // the parent regardless.
                if (OnEventCleared != null)
                {
                    OnEventCleared(e);
                }
            }
            if (Parent != null)
            {
                Parent.onChildEventCleared(childId, level);
            }
        }

        private SortedList<Guid, Event>? getListForLevel(EventLevel level)
        {
            SortedList<Guid, Event>? list = null;
            if (level == EventLevel.error)
            {
                list = m_errors;
            }
            else if (level == EventLevel.warning)
            {
                list = m_warnings;
            }
            return list;
        }

        /// <summary>
        /// Post is asynchronous, so from another thread the callback runs later on the context's
        /// thread. On that thread, or when no context was captured, it runs inline before
        /// returning.
        /// </summary>
        public void syncCall(SendOrPostCallback callback)
        {
            if (m_syncContext != null && Thread.CurrentThread != m_syncThread)
            {
                m_syncContext.Post(callback, null);
            }
            else
            {
                callback(null);
            }
        }

        private SynchronizationContext? SynchronizationContext
        {
            get
            {
                return m_syncContext;
            }
        }

    }
}
