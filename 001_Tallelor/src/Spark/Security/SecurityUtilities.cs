/*
 * Provides static helpers for three jobs: device fingerprints and RSA signatures over them,
 * HMAC-SHA256 signed JWTs that carry account claims, and hashing of streams to bytes or hex.
 * GenerateToken writes the claims that ValidateToken and ParseToken read back. ValidateToken
 * checks signature, issuer, audience and lifetime before it reads claims, while ParseToken and
 * IsRefreshTokenStillValid only decode the token. Audiences are lower-cased both when issuing and
 * when validating, so the two sides compare equal. The hash helpers consume the stream they are
 * given, so a caller that hashes twice must rewind in between.
 */
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using global::System;
using global::System.Diagnostics;
using Microsoft.IdentityModel.Tokens;

using Tallelor.Utility;

namespace Tallelor.Spark.Security
{
    internal class SecurityUtilities
    {
        #region For Authentication

        /// <summary>
        /// Shared handler used by ParseToken; the other token methods each create their own.
        /// </summary>
        static readonly JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
        const int SaltSize = 16;
        const int HashSize = 20;   
            
        #region ClaimTypes

        /// <summary>
        /// Names for the claims that have no standard ClaimTypes entry. GenerateToken writes them
        /// and ParseToken looks them up by these exact strings, so both must stay in step.
        /// </summary>
        const string FeaturesClaimType = "features";
        const string AuthorizedRoleClaimType = "authorizedrole";
        const string LicenseExpiresClaimType = "licenseexpires";

        #endregion

        /// <summary>
        /// Reverses GenerateFingerPrint by decoding the Base64 and building a Guid, which needs
        /// exactly 16 bytes. A null string, malformed Base64 or a wrong byte length all throw
        /// inside the try and end as false with Guid.Empty.
        /// </summary>
        public static bool TryDecodeFingerprint(string fingerPrint, out Guid deviceId)
        {
            try
            {
                byte[] part1 = Convert.FromBase64String(fingerPrint);
                deviceId = new Guid(part1);
                return true;
            }
            catch
            {
                deviceId = Guid.Empty;
                return false;
            }
        }

        /// <summary>
        /// Encodes the Guid's 16 bytes, in ToByteArray order, as Base64. Sixteen bytes always
        /// produce 24 characters ending in "==", and TryDecodeFingerprint turns them back into the
        /// same Guid.
        /// </summary>
        public static string GenerateFingerPrint(Guid deviceId)
        {
            var fingerPrintBuilder = new List<byte>();
            fingerPrintBuilder.AddRange(deviceId.ToByteArray());

            return Convert.ToBase64String(fingerPrintBuilder.ToArray());
        }

        /// <summary>
        /// Signs the decoded fingerprint bytes, not the Base64 text, with the given key through
        /// RSAEncryption and returns the signature as Base64. VerifySignature passes the same 1024
        /// argument and must get the same fingerprint string. Invalid Base64 throws FormatException
        /// to the caller.
        /// </summary>
        public static string GetDeviceSignature(string fingerPrint, string key)
        {
            var bytes = Convert.FromBase64String(fingerPrint);
            var signature = RSAEncryption.GetSignatureWithKey(bytes, key, 1024);

            var result = Convert.ToBase64String(signature);

            return result;
        }

        /// <summary>
        /// Decodes both the signature and the fingerprint from Base64 before checking them with
        /// RSAEncryption. Decoding errors are not caught here.
        /// </summary>
        public static bool VerifySignature(string fingerprint, string signature, string publicKey)
        {
            var signatureBytes = Convert.FromBase64String(signature);
            var bytes = Convert.FromBase64String(fingerprint);
            var result = RSAEncryption.VerifyDataSignature(signatureBytes, bytes, publicKey, 1024);

            return result;
        }        

        /// <summary>
        /// Builds a JWT signed with HMAC-SHA256, keyed by the ASCII bytes of tokenSecret, so
        /// ValidateToken needs the same secret. Claim rejects a null value, so Name and Features
        /// must be non-null. LicenseExpires is written with ToLongDateString, which drops the time
        /// of day and uses the current culture's long-date format. ParseToken reads it back with
        /// Convert.ToDateTime, which yields midnight of that date.
        /// </summary>
        public static string GenerateToken(TokenValidationInfo claimInfo, string host, string audience, DateTime validStartTime, DateTime validEndTime, string tokenSecret)
        {
            var key = new SymmetricSecurityKey(global::System.Text.Encoding.ASCII.GetBytes(tokenSecret));
            var sign = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
            // The role claim is the enum's name, which ValidateToken and ParseToken parse back. A
            // null audience stays null; any other audience is lower-cased, to match
            // TryValidateToken.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new List<Claim>
                {
                    new Claim(ClaimTypes.NameIdentifier, claimInfo.NameIdentifier.ToString()),
                    new Claim(ClaimTypes.Role, claimInfo.SecurityGroup.ToString()),
                    new Claim(ClaimTypes.Name, claimInfo.Name),
                    new Claim(ClaimTypes.Actor, claimInfo.TokenType.ToString()),
                    new Claim(FeaturesClaimType, claimInfo.Features),
                    new Claim(AuthorizedRoleClaimType, claimInfo.AuthorizedRole.ToString()),
                    new Claim(LicenseExpiresClaimType, claimInfo.LicenseExpires.ToLongDateString())
                }, "Custom"),
                NotBefore = validStartTime,
                SigningCredentials = sign,
                Issuer = host,
                IssuedAt = DateTime.Now,
                Expires = validEndTime,
                Audience = audience?.ToLowerInvariant()
            };

            var tokenHandler = new JwtSecurityTokenHandler();
            var token = tokenHandler.CreateToken(tokenDescriptor);
            var finalString = tokenHandler.WriteToken(token);            

            return finalString;
        }

        /// <summary>
        /// Validates the token, then copies the name, name identifier, role and token type into the
        /// result. The handler's default inbound map turns short JWT claim names back into
        /// ClaimTypes URIs, which is why the ClaimTypes constants are used here, unlike in
        /// ParseToken. TokenResult is set on every path. Fields that were filled before a failure
        /// stay set.
        /// </summary>
        public static TokenValidationResults ValidateToken(string token, string issuer, string audience, string tokenSecret, SecurityGroopType requiredRole, TokenType type)
        {
            var results = new TokenValidationResults();

            try
            {
                var principal = TryValidateToken(token, issuer, tokenSecret, audience);

                // If the Name claim is missing, the null-forgiving access throws
                // NullReferenceException, which the general catch turns into
                // TokenValidationFailed.
                results.Name = principal.Claims.FirstOrDefault(x => x.Type != null && x.Type == (ClaimTypes.Name))!.Value;

                // Each failed parse throws SecurityTokenException. That type is neither of the two
                // specific catches below, so it ends as TokenValidationFailed.
                if (Guid.TryParse(principal.Claims.FirstOrDefault(x => x.Type == ClaimTypes.NameIdentifier)?.Value, out var nameIndentifier))
                    results.NameIdentifier = nameIndentifier;
                else
                    throw new SecurityTokenException("Name Identifier is not valid");

                if (Enum.TryParse<SecurityGroopType>(principal.Claims.FirstOrDefault(x => x.Type == ClaimTypes.Role)?.Value, out var securityGroup))
                    results.SecurityGroup = securityGroup;
                else
                    throw new SecurityTokenException("SecurityGroupType is not valid");

                if (Enum.TryParse<TokenType>(principal.Claims.FirstOrDefault(x => x.Type == ClaimTypes.Actor)?.Value, out var tokenType))
                    results.TokenType = tokenType;
                else
                    throw new SecurityTokenException("TokenType is not valid");

                // The match must be exact. A token whose signature and lifetime are valid but
                // whose role claim differs from requiredRole gets TokenInvalidRole.
                results.TokenResult = results.SecurityGroup != requiredRole ? TokenResult.TokenInvalidRole : TokenResult.ValidationSuccessful;
            }
            catch (SecurityTokenInvalidSignatureException)
            {
                Debug.WriteLine("Token Signature is Invalid");
                results.TokenResult = TokenResult.SignatureValidationFailed;
            }
            catch (SecurityTokenExpiredException)
            {
                Debug.WriteLine("Token is Expired");
                results.TokenResult = TokenResult.TokenInvalidTimeout;
            }
            catch(Exception)
            {
                results.TokenResult = TokenResult.TokenValidationFailed;
            }

            return results;
        }

        /// <summary>
        /// Returns the principal only when signature, issuer, audience and lifetime all pass. A
        /// ClockSkew of zero removes the handler's default five-minute tolerance, so a token fails
        /// the moment it expires. An audience failure gets at most one retry.
        /// </summary>
        static ClaimsPrincipal TryValidateToken(string token, string issuer, string tokenSecret, string audience)
        {
            var key = new SymmetricSecurityKey(global::System.Text.Encoding.ASCII.GetBytes(tokenSecret));
            var tokenValidationParams = new TokenValidationParameters
            {
                ValidateAudience = true,
                ValidAudience = audience?.ToLowerInvariant(),
                ValidateIssuer = true,
                ValidIssuer = issuer,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = key,
                RequireExpirationTime = true,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.Zero
            };

            var tokenHandler = new JwtSecurityTokenHandler();

            try
            {
                return tokenHandler.ValidateToken(token, tokenValidationParams, out _);
            }
            catch (SecurityTokenInvalidSignatureException)
            {
                throw;
            }
            catch (SecurityTokenInvalidAudienceException ex)
            {
                // The retry needs both the CustomDomain and FrontDoorAddress settings, and the
                // expected audience must contain BaseAddress. The exception message is searched
                // for the custom domain first, then for the front door. For example, with
                // BaseAddress B, custom domain C and expected audience B/api, a message naming C
                // retries against C/api.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPSETTING_CustomDomain")) && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPSETTING_FrontDoorAddress")) && tokenValidationParams.ValidAudience.Contains(Environment.GetEnvironmentVariable("APPSETTING_BaseAddress")))
                {
                    var customDomain = Environment.GetEnvironmentVariable("APPSETTING_CustomDomain");
                    var frontDoor = Environment.GetEnvironmentVariable("APPSETTING_FrontDoorAddress");
                    var baseAddress = Environment.GetEnvironmentVariable("APPSETTING_BaseAddress");

                    //If the audience is the custom domain name, try to validate against that.
                    if (ex.Message.Contains(customDomain)) tokenValidationParams.ValidAudience = tokenValidationParams.ValidAudience.Replace(baseAddress, customDomain);
                    //Similarly, try the front door if that's what was sent.
                    else if (ex.Message.Contains(frontDoor)) tokenValidationParams.ValidAudience = tokenValidationParams.ValidAudience.Replace(baseAddress, frontDoor);
                    //Otherwise, just throw the exception that got us here.  It wasn't one of the approved names.
                    else throw;
                }
                else throw;

                // This second validation has no try of its own, so any failure it raises
                // propagates to ValidateToken's handlers.
                var principal = tokenHandler.ValidateToken(token, tokenValidationParams, out _);
                return principal;
            }

        }


        /// <summary>
        /// Assigns values to a new TokenValidationInfo object parsed from a token string.   
        /// </summary>
        public static bool ParseToken(string token, out TokenValidationInfo info)
        {
            // info is created before the try, so on false the caller still gets an object, filled
            // up to the claim that failed.
            info = new TokenValidationInfo();

            try
            {
                // ReadJwtToken only decodes the token. No signature, issuer, audience or lifetime
                // is checked, so the values are whatever the token text holds. CanReadToken
                // returning false gives false.
                if (tokenHandler.CanReadToken(token))
                {
                    var tokenObject = tokenHandler.ReadJwtToken(token);
                    
                    info.Name = tokenObject.Claims.FirstOrDefault(x => x.Type == "unique_name")?.Value; //Microsoft hijacked ClaimTypes.Name, using "unique_name" in its place
                    // Guid.Parse and the Enum.Parse calls below throw when a claim is missing
                    // (null) or malformed, which makes the method return false.
                    info.NameIdentifier = Guid.Parse(tokenObject.Claims.FirstOrDefault(x => x.Type == "nameid")?.Value); //Microsoft hijacked ClaimTypes.NameIdentifier, using "nameid" in its place
                    info.SecurityGroup = (SecurityGroopType)Enum.Parse(typeof(SecurityGroopType), tokenObject.Claims.FirstOrDefault(x => x.Type == "role")?.Value); //Microsoft hijacked ClaimTypes.Role, using "role" in its place
                    info.TokenType = (TokenType)Enum.Parse(typeof(TokenType), tokenObject.Claims.FirstOrDefault(x => x.Type == "actort")?.Value); //Microsoft did not hijack ClaimTypes.Actor, but it uses "actort" in  its place
                    info.Audience = tokenObject.Claims.FirstOrDefault(x => x.Type == "aud" /*Microsoft hijacked this claim type too, no constant to use*/)?.Value;
                    // A missing features claim sets Features to null, replacing its string.Empty
                    // default.
                    info.Features = tokenObject.Claims.FirstOrDefault(x => x.Type == FeaturesClaimType)?.Value;
                    // Convert.ToInt32 and Convert.ToDateTime return 0 and DateTime.MinValue for
                    // null, so missing authorizedrole or licenseexpires claims do not fail the
                    // parse. Malformed text still throws.
                    info.AuthorizedRole = Convert.ToInt32(tokenObject.Claims.FirstOrDefault(x => x.Type == AuthorizedRoleClaimType)?.Value);
                    info.LicenseExpires = Convert.ToDateTime(tokenObject.Claims.FirstOrDefault(x => x.Type == LicenseExpiresClaimType)?.Value);

                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Decodes the token without checking its signature and compares ValidTo, which comes from
        /// the exp claim in UTC, with the current UTC time, inclusively. A token without exp has
        /// ValidTo equal to DateTime.MinValue and reports false, as does text the handler cannot
        /// read.
        /// </summary>
        public static bool IsRefreshTokenStillValid(string token)
        {
            var handler = new JwtSecurityTokenHandler();

            if (handler.CanReadToken(token))
            {
                var tokenObject = handler.ReadJwtToken(token);
                var tokenValidToTime = tokenObject.ValidTo;

                return tokenValidToTime >= DateTime.UtcNow;
            }


            return false;
        }
        #endregion

        #region Hashing Algorithms and Utilities

        /// <summary>
        /// ComputeHash(Stream) reads from the current position to the end and leaves the stream
        /// there. The hex is lower-case unless uppercase is set.
        /// </summary>
        public static string ComputeHashHex(HashAlgorithm algorithm, Stream stream, bool uppercase = false)
        {
            return ByteArrayToHex(algorithm.ComputeHash(stream), uppercase);
        }

        /// <summary>
        /// The computed hash is lower-case, but the comparison ignores case, so an upper-case
        /// hashInHex still matches.
        /// </summary>
        public static bool VerifyHashHex(HashAlgorithm algorithm, Stream stream, string hashInHex)
        {
            var hash = ComputeHashHex(algorithm, stream);
            return StringComparer.OrdinalIgnoreCase.Compare(hash, hashInHex) == 0;
        }

        public static byte[] ComputeHashBytes(HashAlgorithm algorithm, Stream stream)
        {
            return algorithm.ComputeHash(stream);
        }

        /// <summary>
        /// Compares the caller's hash byte for byte with a freshly computed one. A null hash throws
        /// from SequenceEqual.
        /// </summary>
        public static bool VerifyHashBytes(HashAlgorithm algorithm, Stream stream, byte[] hash)
        {
            var bytesOne = hash;
            var bytesTwo = ComputeHashBytes(algorithm, stream);
            return bytesOne.SequenceEqual(bytesTwo);
        }


        /// <summary>
        /// Creates a new MD5 instance on each call and follows the same stream rules as
        /// ComputeHashHex.
        /// </summary>
        public static string ComputeMD5Hex(Stream stream, bool uppercase = false)
        {
            return ByteArrayToHex(MD5.Create().ComputeHash(stream), uppercase);
        }

        public static bool VerifyMD5Hex(Stream stream, string hashInHex)
        {
            var hash = ComputeMD5Hex(stream);
            return StringComparer.OrdinalIgnoreCase.Compare(hash, hashInHex) == 0;
        }

        public static byte[] ComputeMD5Bytes(Stream stream)
        {
            return ComputeHashBytes(MD5.Create(), stream);
        }

        public static bool VerifyMD5Bytes(Stream stream, byte[] hash)
        {
            var bytesOne = hash;
            var byteTwo = ComputeMD5Bytes(stream);
            return bytesOne.SequenceEqual(byteTwo);
        }


        /// <summary>
        /// Turns each byte into two hex digits through a 256-entry table that is rebuilt on every
        /// call. Each table entry packs the first digit in its low 16 bits and the second digit in
        /// its high 16 bits. For example, byte 0xAB in lower case is entry 0x00620061, which splits
        /// into 'a' and 'b'. An empty array yields an empty string.
        /// </summary>
        public static string ByteArrayToHex(byte[] bytes, bool uppercase = false)
        {
            var characterArray = new uint[256];

            for (var i = 0; i < 256; i++)
            {
                var convertedCharacter = i.ToString(uppercase ? "X2" : "x2");
                characterArray[i] = convertedCharacter[0] + ((uint)convertedCharacter[1] << 16);
            }

            var hexCharacterArray = new char[bytes.Length * 2];

            for (var i = 0; i < bytes.Length; i++)
            {
                var characterValue = characterArray[bytes[i]];
                // Casting to char keeps only the low 16 bits, which hold the first digit.
                hexCharacterArray[2 * i] = (char)characterValue;
                hexCharacterArray[2 * i + 1] = (char)(characterValue >> 16);
            }

            return new string(hexCharacterArray);
        }

        #endregion
    }

    /// <summary>
    /// Holder for token claim values that GenerateToken takes as input and ParseToken fills.
    /// SecurityGroup starts as None and TokenType as AccessToken.
    /// </summary>
    public class TokenValidationInfo
    {
        public string Name { get; set; }
        public Guid NameIdentifier { get; set; }
        public SecurityGroopType SecurityGroup { get; set; } = SecurityGroopType.None;
        public TokenType TokenType { get; set; } = TokenType.AccessToken;
        public string Features { get; set; } = string.Empty;
        public string Audience { get; set; }
        public int AuthorizedRole { get; set; }
        public DateTime LicenseExpires { get; set; }
    }

    /// <summary>
    /// ValidateToken's return type. TokenResult is always set, while the inherited claim fields are
    /// set only as far as validation got.
    /// </summary>
    public class TokenValidationResults : TokenValidationInfo
    {
        public TokenResult TokenResult { get; set; }        
    }    
}
