namespace telmeRex.ServicePlatform.Auth
{
    public class UserModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = null!;

        // array with all roles, given to the user, coma separated
        public string Roles { get; set; } = null!;

        // if user is deleted
        public bool UserIsDeleted { get; set; }

        // if staff is set and is deleted
        public bool? StaffIsDeleted { get; set; }

        public Guid NewId { get; set; }
        /// <summary>
        /// Nullable, so the organisation claim becomes an empty string when it is not set.
        /// </summary>
        public Guid? NewClientId { get; set; }
    }
}
