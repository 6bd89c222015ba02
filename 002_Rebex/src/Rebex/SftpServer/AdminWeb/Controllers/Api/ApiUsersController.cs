/*
 * Serves the admin web's JSON endpoints for adding, reading, listing, editing and removing user
 * accounts through UserManager, and for clearing failed-login counts in the login history store.
 * The user list computes each account's lockout state from its stored login history and the
 * injected lockout policy. Add and edit answer 400 with model-state errors, whether those come
 * from validation before the change or from a ValidationException thrown by UserManager.
 */
using System;
using System.Linq;
using System.Net;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.AdminWeb.Controllers.Api {
  [Route("Api/[action]")]
  [ValidateAntiForgeryToken]
  public class ApiUsersController : Controller {
    private readonly AccountLockoutPolicy _alp;
    private readonly UserManager _users;
    private readonly FluentValidation.IValidator<Models.UserEditModel> _userValidator;
    private readonly ILoginHistoryStore _lhStore;

    public ApiUsersController(UserManager users,
        FluentValidation.IValidator<Models.UserEditModel> userValidator,
        ILoginHistoryStore lhStore,
        AccountLockoutPolicy alp) {
      if (lhStore == null) {
        throw new ArgumentNullException(nameof(lhStore));
      }

      _lhStore = lhStore;

      if (users == null) {
        throw new ArgumentNullException(nameof(users));
      }

      _users = users;

      if (userValidator == null) {
        throw new ArgumentNullException(nameof(userValidator));
      }

      _userValidator = userValidator;

      if (alp == null) {
        throw new ArgumentNullException(nameof(alp));
      }

      _alp = alp;
    }


    [HttpPost]
    [FluentValidation.AspNetCore.RuleSetForClientSideMessages("default,name")]
    public object AddUser([FromBody] Models.UserEditModel userModel) {
      // The validator runs explicitly with the same "default,name" rule sets named in the
      // attribute above. Its results are merged into ModelState, so binding errors and validator
      // errors come back together.
      var valResult = _userValidator.Validate(userModel, ruleSet: "default,name");
      valResult.AddToModelState(ModelState, null);

      if (!ModelState.IsValid) {
        return BadRequest(ModelState);
      }

      var user = userModel.ToUser(_users);

      try {
        // Add can still throw a ValidationException after the model passes validation; that
        // exception becomes model errors instead of a server error.
        _users.Add(user);
      } catch (FluentValidation.ValidationException ex) {
        ValidationExtensions.AddValidationErrors(ex, ModelState, null);
        return BadRequest(ModelState);
      }

      return Json(null);
    }


    [HttpGet]
    public Models.UserEditModel GetUser(string username) {
      // The bound name is URL-decoded once more before lookup, so a name still encoded after
      // binding, such as a%40b, is looked up as a@b.
      username = WebUtility.UrlDecode(username);

      var user = _users[username];

      return new Models.UserEditModel(user, true);
    }


    [HttpGet]
    public System.Collections.Generic.ICollection<Models.UserGridViewModel> GetUsers() {
      var users = _users.AllUsers();

      // Users are sorted by username, and each one costs a login-history lookup to evaluate
      // lockout against the policy.
      return users
        .OrderBy(u => u.Username)
        .Select(u => new Models.UserGridViewModel(u, _lhStore.Get(u.Username).IsLockedOut(_alp)))
        .ToArray();
    }


    [HttpDelete]
    public object RemoveUser(string username) {
      // The result of TryRemove is ignored, so removing an unknown user still returns 200.
      _users.TryRemove(username);

      return Ok();
    }


    [HttpPost]
    public object EditUser([FromBody] Models.UserEditModel user) {
      // Unlike AddUser, this action checks only model-binding validation and does not run the
      // injected validator.
      if (!ModelState.IsValid) {
        return BadRequest(ModelState);
      }

      // Retrieve the existing record
      if (!_users.TryGet(user.Username, out var existingUser)) {
        ModelState.AddModelError("username", "User " + user.Username + " does not exist.");
        return BadRequest(ModelState);
      }


      // Copy details from the UI model to the existing user
      user.ApplyToExistingUser(existingUser, _users);


      // By this point the edits are already applied to the retrieved user object. A
      // ValidationException from Update becomes a 400 with model errors.
      try {
        _users.Update(existingUser);
      } catch (FluentValidation.ValidationException ex) {
        ValidationExtensions.AddValidationErrors(ex, ModelState, null);
        return BadRequest(ModelState);
      }


      // The counter is reset only when the edit supplies a new password. This happens after Update
      // succeeds, so a rejected edit leaves the counter unchanged.
      if (user.PasswordSet && user.Password != null) {
        // Reset the lockout counter when we change the password
        _lhStore.GetModifySave(existingUser.Username,
          lh => new UserLoginHistory(lh) { FailedLoginCount = 0 });
      }


      return Json(null);
    }


    /// <summary>
    /// Unlocks the user account by zeroing their failed login count.
    /// </summary>
    [HttpPost]
    public StatusCodeResult UnlockUser([FromBody] string username) {
      // Blank or whitespace names are rejected before the store is touched. Any other name is
      // passed on as given, even if no such user exists.
      if (string.IsNullOrWhiteSpace(username)) {
        return BadRequest();
      }

      // The history is replaced by a copy that keeps its other fields and sets only the failed
      // login count to 0.
      _lhStore.GetModifySave(
        username,
        lh => new UserLoginHistory(lh) { FailedLoginCount = 0 });

      return Ok();
    }
  }
}
