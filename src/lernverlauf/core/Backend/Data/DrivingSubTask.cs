/*
 * Represents a sub-task with its faults, solutions and nested DrivingSubTaskTask entries. It is
 * built either empty or from a DrivingSubTaskTask, copying its id, caption, type, task id, sort
 * and custom element id; that constructor starts all three lists empty.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class DrivingSubTask
    {
        private readonly string _customElementId;

        public int Id { get; set; }

        public string Caption { get; set; }

        public string Type { get; set; }

        public int DrivingTaskId { get; set; }

        public int Sort { get; set; }

        public List<DrivingTaskFault> Faults { get; set; }

        public List<DrivingTaskSolution> Solutions { get; set; }

        public List<DrivingSubTaskTask> SubTasks { get; set; }

        public bool IsTemplate => Caption.StartsWith("[");

        /// <summary>
        /// Only the copying constructor sets _customElementId, so an instance made with the empty
        /// constructor is never a user item.
        /// </summary>
        public bool IsUserItem => !string.IsNullOrEmpty(_customElementId);

        public DrivingSubTask()
        {
        }

        public DrivingSubTask(DrivingSubTaskTask subTaskTask)
        {
            Id = subTaskTask.Id;
            Caption = subTaskTask.Caption;
            Type = subTaskTask.Type;
            DrivingTaskId = subTaskTask.DrivingTaskId;
            Sort = subTaskTask.Sort;
            Faults = new List<DrivingTaskFault>();
            Solutions = new List<DrivingTaskSolution>();
            SubTasks = new List<DrivingSubTaskTask>();
            _customElementId = subTaskTask.CustomElementId;
        }
    }
}
