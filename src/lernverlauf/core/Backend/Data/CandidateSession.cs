/*
 * Describes one session of a candidate for an examination class, kept both as an id and as a
 * caption, with a session type, a required start time and an optional end time and date. Four
 * blocks repeat one pattern, for exhibition, freeway, night drive and overland: a flag, custom
 * start and end times held as strings, an integer duration and a basic-driving-task flag. The
 * signatures and the session document are plain strings as well. No code here checks that the
 * flags, times and durations of a block agree with each other.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateSession
    {
        public int Id { get; set; }

        public int ExaminationClassId { get; set; }

        public string ExaminationClass { get; set; }

        public int SessionType { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public DateTime? Date { get; set; }

        public string Reminder { get; set; }

        public string CustomStartTime { get; set; }

        public string CustomEndTime { get; set; }

        public bool IsExhibition { get; set; }

        public string CustomStartTimeExhibition { get; set; }

        public string CustomEndTimeExhibition { get; set; }

        public int DurationExhibition { get; set; }

        public bool IsExhibitionBasicDrivingTask { get; set; }

        public bool IsFreeway { get; set; }

        public string CustomStartTimeFreeway { get; set; }

        public string CustomEndTimeFreeway { get; set; }

        public int DurationFreeway { get; set; }

        public bool IsFreewayBasicDrivingTask { get; set; }

        public bool IsNightDrive { get; set; }

        public string CustomStartTimeNightDrive { get; set; }

        public string CustomEndTimeNightDrive { get; set; }

        public int DurationNightDrive { get; set; }

        public bool IsNightDriveBasicDrivingTask { get; set; }

        public bool IsOverland { get; set; }

        public string CustomStartTimeOverland { get; set; }

        public string CustomEndTimeOverland { get; set; }

        public int DurationOverland { get; set; }

        public bool IsOverlandBasicDrivingTask { get; set; }

        public string SignatureCandidate { get; set; }

        public string SignatureExaminer { get; set; }

        public string SessionDocument { get; set; }
    }
}
