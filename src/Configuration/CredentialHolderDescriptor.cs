/*
 * Holds one employee's id, name, department, position and optional photo.
 * NorrinixTypeConverter.ToAcCredentialHolder turns it into a platform credential holder and adds
 * Department and Position only when they are not blank.
 */
using VideoOS.Platform.AccessControl.Plugin;

namespace Norrinix.Configuration
{
    public class CredentialHolderDescriptor
    {
        public int EmpId { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public string Position { get; set; }
        public byte[] Photo { get; set; }
        public int PhotoTs { get; set; }

        public CredentialHolderDescriptor(int empId, string name, string department, string position)
        {
            EmpId = empId;
            Name = name;
            Department = department;
            Position = position;
        }

        /// <summary>
        /// Chains to the four-argument constructor. A null or empty photo leaves the converted
        /// holder without an image.
        /// </summary>
        public CredentialHolderDescriptor(int empId, string name, string department, string position, byte[] photo, int photoTs)
            : this(empId, name, department, position)
        {
            Photo = photo;
            PhotoTs = photoTs;
        }
    }
}
