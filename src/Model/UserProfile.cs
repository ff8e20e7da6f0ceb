using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TimeTracking.Model
{
    /// <summary>
    /// Local copy of a user profile; Id is the local key while UserId is the server's id.
    /// </summary>
    public class UserProfile
    {
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        public Int32 UserId { get; set; }
        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        [MaxLength(64)]
        public string FirstName { get; set; }
        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        [MaxLength(64)]
        public string LastName { get; set; }
        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        [MaxLength(1024)]
        public string AvatarUri { get; set; }
        /// <summary>
        /// Local file path of the avatar, as opposed to AvatarUri which is the remote source.
        /// </summary>
        [MaxLength(1024)]
        public string AvatarPath { get; set; }
        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        [MaxLength(64)]
        public string CardCode { get; set; }
        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        [MaxLength(250)]
        public string Position { get; set; }
        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        public double DayWorkingTimeNorm { get; set; }
        /// <summary>
        /// Group fields are not marked as synced, unlike most of the profile.
        /// </summary>
        [MaxLength(32)]
        public string GroupId { get; set; }
        [MaxLength(64)]
        public string GroupName { get; set; }
        public DateTime UpdateAt { get; set; }
        /// <summary>
        /// Not stored; built on each read, and with a null part it still holds the separating
        /// space.
        /// </summary>
        [NotMapped]
        public string FullName { get { return FirstName + " " + LastName; } }

        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        public int WorkplaceId { get; internal set; }
        /// <summary>
        /// Will be sync with userprofile when start sync.
        /// </summary>
        public string DepartmentIds { get; internal set; }
        /// <summary>
        /// False by default, so a user must be allowed explicitly to register time without a task.
        /// </summary>
        public bool CanWorkWithoutTask { get; set; } = false;
    }
}
