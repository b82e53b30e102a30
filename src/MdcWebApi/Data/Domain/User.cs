/*
 * Plain data holder for one user account: integer key, login name, last and first names, email,
 * optional status code and Sid, a password string with its date, and notes.
 */
using System;
using System.Web;

namespace MdcWebApi.Data.Domain
{
    public class User
    {
        public User() { }

        public virtual int UserId { get; set; }
        public virtual string UserName { get; set; }
        public virtual string LastName { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string Email { get; set; }
        public virtual Nullable<int> StatusCode { get; set; }
        public virtual Nullable<int> Sid { get; set; }
        public virtual string Password { get; set; }
        public virtual Nullable<System.DateTime> PwDate { get; set; }
        public virtual string Notes { get; set; }
    }
}
