using System;

namespace sACNominator
{
    /// <summary>
    /// Fixed-size ring of channel values; HistoryFirstIndex marks the oldest entry, so readers walk
    /// from it round to the end of the array and back.
    /// </summary>
    public class DMXHistory
    {
        #region constants
        public const UInt32 HISTORY_SIZE = 1920;
        #endregion

        #region members
        byte[] m_history = new byte[HISTORY_SIZE];
        int m_historyFirstIndex = 0;
        #endregion

        #region methods
        public void addValueToHistory(byte value)
        {
            // Overwrites the oldest slot, then moves the start on by one, so the new value sits
            // just before the start. For example, with start 0 the value goes to 0 and the start
            // becomes 1.
            m_history[m_historyFirstIndex] = value;
            m_historyFirstIndex = (m_historyFirstIndex + 1) % m_history.Length;
        }

        public void clear()
        {
            // Resets values only; HistoryFirstIndex stays where it was, so later writes continue
            // around the ring.
            for (int i = 0; i < m_history.Length; i++)
            {
                m_history[i] = 0;
            }
        }
        #endregion

        #region accessors
        public int Minimum { get { return LE.Model.DMX.DMX_MIN; } }
        public int Maximum { get { return LE.Model.DMX.DMX_MAX; } }
        public byte[] History { get { return m_history; } }
        public int HistoryFirstIndex { get { return m_historyFirstIndex; } }
        #endregion
    }
}
