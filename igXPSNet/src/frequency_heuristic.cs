/*
 * Decides which items in a long run of calls get swapped for a label. MustBeReplaced counts calls
 * and fires when the count reaches a target. advance pushes that target 15 to 24 calls further on.
 * GetEvaluationText cycles through gsz_evaluation_text.
 */
using System;

namespace igXPSNet
{
    class frequency_heuristic
    {
        public static string[] gsz_evaluation_text = { "[www.drarivan.com]", "[Drarivan Pegasus Evaluation]" };
        private const int _interval_min = 15;
        private const int _interval_max = 25;

        private Random rand = new Random();
        private int _prev;
        private int _next;
        private int _current;
        private int _textIndex;

        public frequency_heuristic()
        {
        }

        public void advance()
        {
            _prev = _next;
            _next += rand.Next(_interval_min, _interval_max);
        }

        public bool MustBeReplaced()
        {
            // The first call fires, since both counters start at 0. After that, say _next is 18
            // and _current is 1: call 18 fires. advance must follow each true, or _current passes
            // _next and no later call fires.
            return ((_current++) == _next);   
        }

        public string GetEvaluationText()
        {
            if (_textIndex >= gsz_evaluation_text.Length)
                _textIndex = 0;

            return gsz_evaluation_text[_textIndex++];
        }
    }
}
