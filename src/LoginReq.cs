/*
 * Carries login and password-change input: user id and name, current and new password, captcha.
 */
namespace Petal.Framework
{
    public  class LoginReq
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string NewPassword { get; set; }
        public string Captcha { get; set; }
    }
}
