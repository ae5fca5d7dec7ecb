/*
 * Forms a tree of areas: each holds its preparation items, its child areas and a ParentId. Here
 * IsUserItem is a stored flag, not derived from an id.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class DrivePreparationArea
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public int ParentId { get; set; }

        public bool IsUserItem { get; set; }

        public List<DrivePreparation> DrivePreparations { get; set; }

        public List<DrivePreparationArea> ChildAreas { get; set; }
    }
}
