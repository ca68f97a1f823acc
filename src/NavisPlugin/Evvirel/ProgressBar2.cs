/*
 * Progress bar whose steps append an "(n of total)" counter to the message and report the fraction
 * done, or a fraction of zero when the total is not positive.
 */
using System;
using System.Text;
using ralveto;

namespace Evvirel
{
    public class ProgressBar2 : ProgressBar
    {
        StringBuilder sb = new StringBuilder();
        public ProgressBar2(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa) : base(owner, answer, progressa)
        {

        }
        public override bool PerformStep(string info)
        {
            ++m_current_element;
            if (m_elements_count > 0)
            {
                sb.Clear();
                // Example: the third step of 1200 elements sends info plus "(3 of " +
                // ShortNum(1200) + ")" and the fraction 3/1200 = 0.0025.
                sb.AppendFormat("({0} of {1})", m_current_element, ralveto.Utils.ShortNum(m_elements_count));
                info += sb.ToString();
                return Step((float)m_current_element / (float)m_elements_count, info);
            }
            else
            {
                return Step(0, info);
            }
        }
    }

}
