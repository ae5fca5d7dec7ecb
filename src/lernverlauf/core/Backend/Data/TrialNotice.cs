/*
 * Holds a notice text with its id and time.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class TrialNotice
    {
        public int Id { get; set; }

        public string Notice { get; set; }

        public DateTime Time { get; set; }
    }
}
