using System.Collections.Generic;

namespace TimeTracking.Model
{

    /// <summary>
    /// JSON user profile data transfer object.
    /// </summary>
    public class UserProfileDTORoot
    {
        /// <summary>
        /// Wrapper matching the JSON, where the profile sits under a UserProfile key.
        /// </summary>
        public UserProfileDTO UserProfile { get; set; }
    }
    public class UserProfileDTO
    {
        public int id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        /// <summary>
        /// Daily norm per weekday, one property for each day 1 to 7.
        /// </summary>
        public DayWorkingTimeNorm dayWorkingTimeNorm { get; set; }
        /// <summary>
        /// is place where user works. Storeboxes, Workshops etc.
        /// </summary>
        public string workplace { get; set; }
        /// <summary>
        /// is id of place where user works. Storeboxes, Workshops etc.
        /// </summary>
        public int? workplaceId { get; set; }
        public List<Department> departments { get; set; }
        /// <summary>
        /// Breaks grouped by an int key, each with its own list.
        /// </summary>
        public Dictionary<int, List<WorkBreak>> workBreaks { get; set; }
        public string cardCode { get; set; }
        public string avatar { get; set; }
        public string groupId { get; set; }
        public string groupName { get; set; }
        public string position { get; set; }
        /// <summary>
        /// Sent as an int flag rather than a bool; 0 when absent, so ghost tasks are off unless the
        /// server allows them.
        /// </summary>
        public int allowRegisterOnGhostTask { get; set; } = 0; //default false
    }

    public class DayWorkingTimeNorm
    {
        /// <summary>
        /// Names start with an underscore because the JSON keys are digits.
        /// </summary>
        public int _1 { get; set; }
        public int _2 { get; set; }
        public int _3 { get; set; }
        public int _4 { get; set; }
        public int _5 { get; set; }
        public int _6 { get; set; }
        public int _7 { get; set; }
    }

    public class Department
    {
        public int id { get; set; }
        public string name { get; set; }
    }

}
