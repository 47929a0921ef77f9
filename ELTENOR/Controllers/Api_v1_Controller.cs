/*
 * Exposes a versioned HTTP API over the local address book, file sending and lite accounts, and
 * every action passes through an action filter first. Each request constructs the controller,
 * which points the Atlas client at the central endpoint and, when the private-network setting is
 * on, gives it service-token credentials. Actions read and write through the unit of work and call
 * Complete after their changes, while search, add and sends to unknown recipients also consult
 * Atlas. A send writes decoded, optionally decrypted file data into a per-recipient folder under
 * the pickup directory and records its hash and origin. A certificate action stores a key whose
 * alias a later send can name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ELTENOR.Database.Client.Entities;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Extensions;
using ELTENOR.Client.Helpers;
using ELTENOR.Shared.Extensions;
using ELTENOR.Filters;
using ELTENOR.Shared.Helpers;
using ELTENOR.Shared.Services;

namespace ELTENOR.Controllers
{
    /// <summary>
    /// The filter is resolved from dependency injection and runs before every action here; each
    /// action's route is relative to the api/v1/ prefix.
    /// </summary>
    [ServiceFilter(typeof(ApiAuthActionFilter))]
    [Route("api/v1/")]
    public class Api_v1_Controller : Controller
    {
        /// <summary>
        /// Used by global search, address-book add and sends to unknown recipients; the constructor
        /// sets its endpoint and, optionally, its service-token credentials before any action runs.
        /// </summary>
        private readonly IAtlasClient _atlasClient;
        /// <summary>
        /// Source of every repository and setting read here; each write path calls Complete after
        /// its repository changes.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;

        public Api_v1_Controller(IAtlasClient atlasClient, IUnitOfWork unitOfWork)
        {
            _atlasClient = atlasClient;

            _unitOfWork = unitOfWork;

            // The central endpoint is read from the database each time the controller is
            // constructed, before any Atlas call is made.
            _atlasClient.Endpoint = _unitOfWork.EndpointRepository.GetCentralEndpoint();

            // Convert.ToBoolean parses the stored text: "true" or "False" in any case work, null
            // gives false, and any other text throws FormatException, which fails construction and
            // so the whole request.
            if (Convert.ToBoolean(_unitOfWork.SettingRepository.GetSetting("EnablePrivateNetwork").Value))
            {
                _atlasClient.ServiceTokenClientId = _unitOfWork.SettingRepository.GetSetting("ServiceTokenClientId").Value;
                _atlasClient.ServiceTokenSecret = _unitOfWork.SettingRepository.GetSetting("ServiceTokenSecret").Value;
            }
            else
            {
                // In this branch the constructor sets no service-token credentials on the Atlas
                // client.
                Serilog.Log.Information("Not conencted to the private network");
            }
        }

        #region Address Book Methods

        //GET: api/v1/addressbook
        [HttpGet]
        [Route("addressbook")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Address Book")]
        public JsonResult LocalAddressBookContent()
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
	        // The endpoint's own profile is left out, and only name and identifier are exposed for
	        // each remaining profile.
	        return Json(_unitOfWork.ProfileRepository.GetProfiles().Where(m => m.IsMyProfile == false).Select(m => new {
		        Name = m.ProfileName,
		        Identifier = m.ProfileIdentifier
	        }));
        }

        //GET: api/v1/addressbook/:profileIdentifier/isonline
        [HttpGet]
        [Route("addressbook/{profileIdentifier}/isonline")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Address Book")]
        public IActionResult IsEndpointOnline(string profileIdentifier)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
            try
            {
                // Matches with ordinal, case-sensitive ==; if more than one profile matches,
                // SingleOrDefault throws and the catch turns that into a 500.
                var profile = _unitOfWork.ProfileRepository.GetProfiles().SingleOrDefault(m => m.ProfileIdentifier == profileIdentifier);
                if (profile == null)
                {
                    Serilog.Log.Information("Could not find profile {0} in the local address book", profileIdentifier);
                    return BadRequest("Profile not in local address book");
                }

                // The helper is built from the identifier string, not from the profile found
                // above; the lookup only decides whether the request may go on.
                var transferMgr = new TransferHelper(profileIdentifier);

                // The value from IsEndpointOnline becomes the 200 response body.
                return Ok(transferMgr.IsEndpointOnline());
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error checking if endpoint is online");
                return StatusCode(500);
            }
        }

        //GET: api/v1/addressbook/search
        [HttpGet]
        [Route("addressbook/search")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Address Book")]
        public JsonResult AddressBookSearch(string searchTerm, bool globalSearch = false)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
			// Local search matches trading or legal name by case-insensitive substring, or the
			// identifier exactly, ignoring case.
			if (!globalSearch) {
		        // A null term becomes "", and Contains("") is true for any non-null name, so a
		        // missing term returns every profile that has a trading or legal name;
		        // Equals(null) never matches the identifier.
		        return Json(_unitOfWork.ProfileRepository.GetProfiles()
			        .Where(m => (m.TradingName != null && m.TradingName.Contains(searchTerm ?? "", StringComparison.OrdinalIgnoreCase))
			                    || (m.LegalName != null && m.LegalName.Contains(searchTerm ?? "", StringComparison.OrdinalIgnoreCase))
			                    || m.ProfileIdentifier.Equals(searchTerm, StringComparison.OrdinalIgnoreCase))
			        .Select(m => new
			        {
				        Name = m.ProfileName,
				        Identifier = m.ProfileIdentifier
			        }));
	        }

	        // Global search defers entirely to Atlas, and here Name comes from LegalName rather
	        // than ProfileName.
	        return Json(_atlasClient.SearchProfiles(searchTerm).Select(m => new {
		        Name = m.LegalName,
		        Identifier = m.ProfileIdentifier
	        }));
        }

        //POST: api/v1/addressbook/add
        [HttpPost]
        [Route("addressbook/add")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Address Book")]
        public IActionResult AddressBookAdd(string profileIdentifier)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);

            try
            {
                // Only GUID-shaped identifiers get past this check; "abc" returns 400 before Atlas
                // is contacted.
                var isValidGuid = Guid.TryParse(profileIdentifier, out _);

                if (!isValidGuid)
                {
                    return BadRequest("Invalid Profile Identifier");
                }

                // The first result of an Atlas search on the identifier is taken as the profile to
                // add; with no results the caller gets a 400 with no message.
                var profileToAdd = _atlasClient.SearchProfiles(profileIdentifier).FirstOrDefault();
                if (profileToAdd == null)
                {
                    Serilog.Log.Information("Could not add profile {0} as it was not found in Atlas", profileIdentifier);
                    return BadRequest();
                }

                // The duplicate check ignores case, so an upper-case form of a stored identifier
                // counts as already present.
                if ((_unitOfWork.ProfileRepository.GetProfiles().Any(m => m.ProfileIdentifier.Equals(profileIdentifier, StringComparison.OrdinalIgnoreCase))))
                {
                    Serilog.Log.Information("Profile {0} already in local address book", profileIdentifier);
                    return BadRequest("Profile already in local address book");
                }

                // Only the identifier and the two names are copied here, unlike the fuller copy
                // FileSend makes for recipients it finds on Atlas.
                _unitOfWork.ProfileRepository.Create(new Profile
                {
                    ProfileIdentifier = profileToAdd.ProfileIdentifier,
                    TradingName = profileToAdd.TradingName,
                    LegalName = profileToAdd.LegalName
                });

                _unitOfWork.Complete();
				Serilog.Log.Information("Profile > {0} < added via API call", profileIdentifier);
                return NoContent();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error adding to address book");
                return StatusCode(500);
            }
        }

        //DELETE: api/v1/addressbook/delete
        [HttpDelete]
        [Route("addressbook/delete")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Address Book")]
        public IActionResult AddressBookDelete(string profileIdentifier)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);

            try
            {
                // Uses the same exact, case-sensitive match as IsEndpointOnline.
                var profile = _unitOfWork.ProfileRepository.GetProfiles().SingleOrDefault(m => m.ProfileIdentifier == profileIdentifier);
                if (profile == null)
                {
                    Serilog.Log.Information("Could not remove profile {0} as it was not found in the local address book", profileIdentifier);
                    return BadRequest("Profile not in local address book");
                }

                var pickupDirectory = _unitOfWork.SettingRepository.GetSetting("FilePickupDirectory").Value;
                // The folder is named by ProfileName, the same name FileSend uses when writing
                // files for this profile.
                var pickupDirectoryProfile = Path.Combine(pickupDirectory, profile.ProfileName);

                // GetFiles looks only at the top level, so files in subfolders do not block
                // removal; if the folder does not exist it throws DirectoryNotFoundException and
                // the request ends with a 500.
                if (Directory.GetFiles(pickupDirectoryProfile).Any())
                {
                    Serilog.Log.Information("Could not remove profile {0} as the directory {1} contains files waiting to be sent.", profileIdentifier, pickupDirectoryProfile);
                    return BadRequest("Profile has files waiting to be sent. Clear these files any try again.");
                }

                // Removed by database Id; the shown code leaves the pickup folder in place.
                _unitOfWork.ProfileRepository.Remove(profile.Id);
                _unitOfWork.Complete();
                Serilog.Log.Information("Profile > {0} < deleted via API call", profileIdentifier);
                return NoContent();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error removing from address book");
                return StatusCode(500);
            }
        }

        #endregion

        #region Send Methods

        //GET: api/v1/send/generatecertificate
        [HttpGet]
        [Route("send/generatecertificate")]
        [ProducesResponseType(202)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Send")]
        public IActionResult GenerateSendingCert()
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);

            Serilog.Log.Information("Generate Sending Cert over API received");

            var encCert = EncryptionHelper.GenerateOneTimeEncryptionCertificate(1);
            // The PFX export is stored in base64 as the key's Private value, which FileSend later
            // passes to DecryptChunkWithKey via the stored Key.
            var privateCertExported = encCert.Export(X509ContentType.Pfx);
            // The returned key is the base64 of the bytes of the PublicKeyToBase64 text, so it is
            // encoded twice.
            var certPublicKey = Convert.ToBase64String(encCert.PublicKeyToBase64().GetBytes());

            // The alias is a fresh upper-cased GUID, validity dates are stored in UTC, and a null
            // EndpointId leaves the key tied to no endpoint.
            var certKey = new Key()
            {
                Alias = Guid.NewGuid().ToString().ToUpper(),
                CreatedAt = encCert.NotBefore.ToUniversalTime(),
                ExpiresAt = encCert.NotAfter.ToUniversalTime(),
                Private = Convert.ToBase64String(privateCertExported),
                Public = certPublicKey,
                EndpointId = null
            };

            _unitOfWork.KeyRepository.Add(certKey);
            _unitOfWork.Complete();

            // The caller keeps the alias and sends it back as EncryptionKeyAlias on file/send to
            // have the data decrypted with this key.
            return Json(new
            {
                Alias = certKey.Alias,
                Key = certPublicKey,
                Expires = encCert.NotAfter.ToUniversalTime()
            });
        }

        //POST: api/v1/file/send
        [HttpPost]
        [Route("file/send")]
        [ProducesResponseType(202)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Send")]
        public IActionResult FileSend([FromBody] Models.Api.v1.FileSend model)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);

            Serilog.Log.Information("Send request over API received");

            // The checks run in this order, so the first missing or invalid field decides which
            // 400 message the caller sees.
            if (string.IsNullOrEmpty(model.FileName))
            {
                return BadRequest("No File Name Provided");
            }

            if (!model.FileName.IsValidFileName())
            {
                return BadRequest("Invalid File Name Provided");
            }

            if (string.IsNullOrEmpty(model.ProfileIdentifier))
            {
                return BadRequest("No Profile Identifier Provided");
            }

            if (string.IsNullOrEmpty(model.Data))
            {
                return BadRequest("No File Data Provided");
            }

            // The key is resolved before anything is written, so an unknown alias is rejected with
            // no profile created and no file written.
            Key encKey = null;
            if (!string.IsNullOrEmpty(model.EncryptionKeyAlias))
            {
                encKey = _unitOfWork.KeyRepository.Get(model.EncryptionKeyAlias);

                if (encKey == null)
                {
                    return BadRequest("Invalid Encryption Key Alias");
                }
            }
            
            Serilog.Log.Information("Sending > {0} < to > {1} < via API send", model.FileName, model.ProfileIdentifier);

            try
            {
                //check to see if file is to a profile on this endpoint
				string profileName = null;

                // An identifier containing '@' is treated as a lite account, whose email address
                // also serves as its folder name; a missing account leaves profileName null.
                if (model.ProfileIdentifier.Contains('@'))
                {
                    Serilog.Log.Debug("Looking up profile in lite accounts");
                    var liteAccount = _unitOfWork.LiteAccountRepository.Get(model.ProfileIdentifier);
                    profileName = liteAccount?.EmailAddress;
                }
                else
                {
                    Serilog.Log.Debug("Looking up profile in local address book");
                    // Any other identifier is resolved to a local profile name; an empty result
                    // falls through to the Atlas lookup below.
                    profileName = _unitOfWork.ProfileRepository.GetProfileNameFromProfileIdentitifer(model.ProfileIdentifier);
                }

                // Reached when neither lookup gave a name; lite accounts cannot be created here,
                // so only plain identifiers are tried on Atlas.
                if (string.IsNullOrEmpty(profileName))
                {
                    //profile not found locally, check to see if exists on Atlas
                    if (!model.ProfileIdentifier.Contains("@"))
                    {
                        // The first Atlas match becomes a new local profile with its contact
                        // details copied across.
                        var atlasProfile = _atlasClient.SearchProfiles(model.ProfileIdentifier).FirstOrDefault();
                        if (atlasProfile != null)
                        {
                            //create the profile on this instance
                            var newProfile = new Profile
                            {
                                LegalName = atlasProfile.LegalName,
                                TradingName = atlasProfile.TradingName,
                                ProfileIdentifier = atlasProfile.ProfileIdentifier,
                                Logo = atlasProfile.Logo,
                                Address = atlasProfile.Address,
                                Description = atlasProfile.Description,
                                EmailOffice = atlasProfile.EmailOffice,
                                PhoneOffice = atlasProfile.PhoneOffice,
                                RemoveOnSendComplete = !model.AddToAddressBook
                            };

                            // The profile is saved before any data is decoded, so a later decode
                            // failure still leaves it in place; RemoveOnSendComplete is the
                            // inverse of AddToAddressBook.
                            _unitOfWork.ProfileRepository.Create(newProfile);
                            _unitOfWork.Complete();
                            profileName = newProfile.ProfileName;
                        }
                        else
                        {
                            Serilog.Log.Information("Profile or lite account not recognised");
                            return BadRequest("Unknown Profile Identifier or Lite Account");
                        }
                    }
                    else
                    {
                        Serilog.Log.Information("Profile or lite account not recognised");
                        // An '@' identifier with no matching lite account ends here without Atlas
                        // being asked.
                        return BadRequest("Unknown Profile Identifier or Lite Account");
                    }
                }

                var pickupDirectory = _unitOfWork.SettingRepository.GetSetting("FilePickupDirectory").Value;
                var pickupDirectoryProfile = Path.Combine(pickupDirectory, profileName);
                // The file name comes from the caller, after the IsValidFileName check at the top.
                var pickupDirectoryFile = Path.Combine(pickupDirectoryProfile, model.FileName);

                var fileContentBase64 = model.Data;

                if (encKey != null)
                {
                    Serilog.Log.Debug("Decrypting send file data with key > {0} <", encKey.Id);
                    // The password decrypts the stored key chunk to base64 text, which is decoded
                    // to a string key; that key then decrypts the CryptoJS payload, whose output
                    // is still base64.
                    var decKeyBase64 = Convert.FromBase64String(EncryptionHelper.DecryptChunkWithKey(model.EncryptionKeyPassword, encKey)).GetString();
                    fileContentBase64 = EncryptViaCryptoJS.DecryptString(fileContentBase64, decKeyBase64);
                }

                byte[] fileContents = null;
                Serilog.Log.Debug("Decoding base64 content");
                try
                {
                    // Both the plain and the decrypted paths end in base64 text, decoded here;
                    // malformed input gives a 400 with nothing written.
                    fileContents = Convert.FromBase64String(fileContentBase64);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error decoding base 64 passed over API");
                    return BadRequest("Error decoding file");
                }

                if (!Directory.Exists(pickupDirectoryProfile))
                {
                    // CreateDirectory also creates any missing parent folders, including the
                    // pickup directory itself.
                    Directory.CreateDirectory(pickupDirectoryProfile);
                }

                Serilog.Log.Information("Writing file to {0}", pickupDirectoryFile);
                // WriteAllBytes replaces any file of the same name already waiting in the folder.
                System.IO.File.WriteAllBytes(pickupDirectoryFile, fileContents);

                //get the origin header if passed, default to API if it's empty
                var messageOrigin = HttpContext.Request.GetValueFromHeader("X-ORIGIN");
                if (string.IsNullOrEmpty(messageOrigin))
                {
                    // A missing or empty X-ORIGIN header is recorded as "API".
                    messageOrigin = "API";
                }

                // The hash is taken from the file as written on disk and stored with the origin
                // against the identifier the caller supplied, which may be an email address.
                _unitOfWork.TransactedMessageRepository.StoreMetaData("FILEHASH", EncryptionHelper.GetSha256Hash(pickupDirectoryFile), "ORIGIN", messageOrigin, model.ProfileIdentifier);
                _unitOfWork.Complete();

                Serilog.Log.Information("Send via API call successful");

                // Returns 202 with no body; the file stays in the pickup folder for whatever
                // collects it.
                return Accepted();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error sending file via API");
                // Any other failure, including key decryption, file writing or saving, gives a 400
                // rather than a 500.
                return BadRequest("Unable To Process Request");
            }
        }
        #endregion

        #region Lite Account Methods

        //GET: api/v1/liteaccount
        [HttpGet]
        [Route("liteaccount")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Lite Account")]
        public IActionResult GetLiteAccounts()
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
            Serilog.Log.Information("Get lite accounts request over API received");

            // The PIN is left out of this listing; it is returned only on creation and on reset.
            return Json(_unitOfWork.LiteAccountRepository.Get(false).Select(m => new
            {
                m.EmailAddress,
                m.CreatedAt,
                m.ExpiresAt,
                m.LastTransferDate,
                m.Message,
                m.TransferLimit
            }));
        }

        //GET: api/v1/liteaccount/:email
        [HttpGet]
        [Route("liteaccount/{emailAddress}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Lite Account")]
        public IActionResult GetLiteAccount(string emailAddress)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
            Serilog.Log.Information("Get lite account request over API received");

            // Matches ignoring case and always returns an array, empty when no account matches,
            // rather than a 404.
            return Json(_unitOfWork.LiteAccountRepository.Get(false).Where(m => m.EmailAddress.Equals(emailAddress, StringComparison.OrdinalIgnoreCase)).Select(m => new
            {
                m.EmailAddress,
                m.CreatedAt,
                m.ExpiresAt,
                m.LastTransferDate,
                m.Message,
                m.TransferLimit
            }));
        }

        // POST: api/v1/liteaccount
        [HttpPost]
        [Route("liteaccount")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Lite Account")]
        public IActionResult AddLiteAccount([FromBody] Models.Api.v1.LiteAccount model)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
            Serilog.Log.Information("Add lite account request over API received");

            // The address names the account's folders, so it must be a plain name within them
            if (string.IsNullOrEmpty(model.EmailAddress) || !model.EmailAddress.Contains('@') || Path.GetFileName(model.EmailAddress) != model.EmailAddress)
            {
                return BadRequest("Missing or invalid email address");
            }

            var accountExists = _unitOfWork.LiteAccountRepository.Get(false).Any(m => m.EmailAddress.Equals(model.EmailAddress, StringComparison.OrdinalIgnoreCase));
            if (accountExists)
            {
                return BadRequest("Account already exists");
            }

            // Zero or a negative limit falls back to the LiteAccountTransferLimit setting; a
            // request with 0 takes that setting's value.
            if (model.TransferLimit <= 0)
            {
                model.TransferLimit = Convert.ToInt32(_unitOfWork.SettingRepository.GetSetting("LiteAccountTransferLimit").Value);
            }

            // The account is saved before folders are made or Atlas is told, so it exists even if
            // either later step fails.
            var account = _unitOfWork.LiteAccountRepository.Add(model.EmailAddress, model.TransferLimit, model.Message);
            _unitOfWork.Complete();

            try
            {
                var pickupDirectory = _unitOfWork.SettingRepository.GetSetting("FilePickupDirectory").Value;
                var dropDirectory = _unitOfWork.SettingRepository.GetSetting("FileDropDirectory").Value;

                // Both the pickup and the drop folder are named by the account's email address.
                var pickupPath = Path.Combine(pickupDirectory, account.EmailAddress);
                var dropPath = Path.Combine(dropDirectory, account.EmailAddress);

                if (!Directory.Exists(pickupPath))
                {
                    Directory.CreateDirectory(pickupPath);
                }

                if (!Directory.Exists(dropPath))
                {
                    Directory.CreateDirectory(dropPath);
                }
            }
            catch (Exception ex)
            {
                // Folder errors are only logged; the caller still gets a success response.
                Serilog.Log.Error(ex, "Error creating directories for lite accouunt > {0} <", account.Id);
            }

            //publish the account to Atlas
            try
            {
                // Published is set and saved only once PublishToCentral returns, so a failed
                // publish leaves it false in both the database and the response.
                _unitOfWork.LiteAccountRepository.PublishToCentral(account);
                account.Published = true;
                _unitOfWork.Complete();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error publishing lite account > {0} < to Atlas", account.Id);
            }

            // The response includes the PIN, and Published lets the caller see whether Atlas was
            // updated.
            return Json(new
            {
                EmailAddress = account.EmailAddress,
                PIN = account.Pin,
                Published = account.Published,
                Expires = account.ExpiresAt
            });
        }

        // PUT: api/v1/liteaccount/:email/extend
        [HttpPut]
        [Route("liteaccount/{emailAddress}/extend")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Lite Account")]
        public IActionResult ExtendLiteAccount(string emailAddress)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
            Serilog.Log.Information("Extend account request over API received");

            if (string.IsNullOrEmpty(emailAddress))
            {
                return BadRequest("Missing email address");
            }

            // Unlike its neighbours, this action catches no exceptions, so a failure in Extend or
            // Complete escapes the action.
            var account = _unitOfWork.LiteAccountRepository.Extend(emailAddress);
            _unitOfWork.Complete();

            return Json(new
            {
                EmailAddress = account.EmailAddress,
                Expires = account.ExpiresAt
            });
        }

        // PUT: api/v1/liteaccount
        [HttpPut]
        [Route("liteaccount")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Lite Account")]
        public IActionResult UpdateLiteAccount([FromBody] Models.Api.v1.LiteAccount model)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
            Serilog.Log.Information("Update lite account pin request over API received");

            if (string.IsNullOrEmpty(model.EmailAddress))
            {
                return BadRequest("Missing email address");
            }

            try
            {
                var account = _unitOfWork.LiteAccountRepository.Get(model.EmailAddress);
                // Message is always replaced, so leaving it out of the request clears the stored
                // message.
                account.Message = model.Message;
                // Without a transfer limit the account keeps its own
                if (model.TransferLimit > 0)
                {
                    account.TransferLimit = model.TransferLimit;
                }
                // Changes are saved before publishing, so a publish failure returns 400 while the
                // local update is kept.
                _unitOfWork.Complete();

                _unitOfWork.LiteAccountRepository.PublishToCentral(account);

                return NoContent();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error updating lite account via API");
                return BadRequest();
            }
        }

        // PUT: api/v1/liteaccount/:email/resetpin
        [HttpPut]
        [Route("liteaccount/{emailAddress}/resetpin")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Lite Account")]
        public IActionResult ResetPIN(string emailAddress)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
            Serilog.Log.Information("Reset lite account pin request over API received");

            if (string.IsNullOrEmpty(emailAddress))
            {
                return BadRequest("Missing email address");
            }

            try
            {
                // The new PIN is saved and returned to the caller in the response.
                var pin = _unitOfWork.LiteAccountRepository.ResetPin(emailAddress);
                _unitOfWork.Complete();
                return Json(new
                {
                    EmailAddress = emailAddress,
                    PIN = pin
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error resetting lite account PIN via API");
                return BadRequest();
            }
        }

        // DELETE: api/v1/liteaccount/:email
        [HttpDelete]
        [Route("liteaccount/{emailAddress}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        [ApiExplorerSettings(GroupName = "Lite Account")]
        public IActionResult DeleteLiteAccount(string emailAddress)
        {
            Serilog.Log.Debug("API: {0}/{1}", GetType().Name, MethodBase.GetCurrentMethod().Name);
            Serilog.Log.Information("Delete lite account request over API received");

            if (string.IsNullOrEmpty(emailAddress))
            {
                return BadRequest("Missing email address");
            }

            try
            {
                // Only the account record is deleted; the shown code does not remove its pickup or
                // drop folders.
                _unitOfWork.LiteAccountRepository.Delete(emailAddress);
                _unitOfWork.Complete();
                return NoContent();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error deleting lite account via API");
                return BadRequest();
            }
        }
        #endregion

    }


}
