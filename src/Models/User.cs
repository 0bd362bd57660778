/*
 * An application user with full name, login name, password hash and role; a new object starts
 * active and stamped with the local creation time.
 */
using System;

namespace Jaltatec.Models
{
    public class User
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public string Role { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
