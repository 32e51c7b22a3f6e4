/*
 * Validates activation keys and signed permit tokens, then classifies a permit against a
 * caller-supplied time. NormalizeKey turns a typed key into one canonical dashed form or null.
 * ParsePermit splits a dotted token, verifies its signature with Ed25519Curve.Verify over a fixed
 * ASCII prefix plus the payload, and only then reads the JSON claims into a Permit. GetPermitState
 * and NeedsRenewal compare that Permit's issue and expiry times with the given clock using the
 * grace, skew and renewal constants. ServerResponse is a separate holder of a server reply with
 * the same value-equality pattern as Permit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace ScreenRecorder
{
	/// <summary>
	/// Apart from GetApiBaseUrl, which reads an environment variable, every method works only from
	/// its arguments and constants, so callers pass the current time in.
	/// </summary>
	internal static class LicenseService
	{
		public const string PublicKeyHex = "eeb30783b38b307e2ae58803dbe5f4c419b1f5b8c0b603f1940911e88e8418b2";

		public const string ApiBaseUrl = "https://activation.example/api/";

		private const string PermitPrefix = "FA2.";

		private const string SignaturePrefix = "fenteria-activation:";

		/// <summary>
		/// Key bodies may hold only these 32 characters; 0, 1, 8 and 9 are absent, so a key
		/// containing any of them is rejected.
		/// </summary>
		private const string KeyAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		/// <summary>
		/// NeedsRenewal reports true once fewer than these 23 days remain before permit expiry.
		/// </summary>
		public static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(23);
		/// <summary>
		/// For 7 days after permit expiry GetPermitState still tells this period apart from a fully
		/// lapsed permit.
		/// </summary>
		public static readonly TimeSpan ExpiryGrace = TimeSpan.FromDays(7);
		/// <summary>
		/// Tolerance for a local clock running up to 5 minutes behind the issue time.
		/// </summary>
		public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

		/// <summary>
		/// An unset variable falls back to the built-in base; a set but empty value is returned as
		/// is, since ?? replaces only null.
		/// </summary>
		public static string GetApiBaseUrl()
		{
			// FENTERIA_ACTIVATION_URL points the calls at another server (the stand-in in stubs/).
			return Environment.GetEnvironmentVariable("FENTERIA_ACTIVATION_URL") ?? ApiBaseUrl;
		}

		public static byte[] GetPublicKey()
		{
			// Decodes the hex constant on each call, returning a new array each time.
			return Convert.FromHexString(PublicKeyHex);
		}

		public static string? NormalizeKey(string? rawKey)
		{
			// Null input gives null, the same result as any malformed key, so callers check a
			// single case.
			if (rawKey == null)
			{
				return null;
			}
			// Whitespace anywhere is dropped, letters are upper-cased and every dash removed; the
			// compact form must then be 'FG2' followed by exactly 24 characters.
			string compact = new string((from ch in rawKey
				where !char.IsWhiteSpace(ch)
				select ch).ToArray()).ToUpperInvariant().Replace("-", "");
			if (compact.Length != 27 || !compact.StartsWith("FG2", StringComparison.Ordinal))
			{
				return null;
			}
			string keyBody = compact.Substring(3);
			// Checked after upper-casing, so lowercase input is accepted.
			if (keyBody.Any((char ch) => KeyAlphabet.IndexOf(ch) < 0))
			{
				return null;
			}
			// Reinserts dashes every six characters: body 'AAAAAABBBBBBCCCCCCDDDDDD' becomes
			// 'FG2-AAAAAA-BBBBBB-CCCCCC-DDDDDD'.
			return "FG2-" + string.Join("-", Enumerable.Range(0, 4).Select((int chunk) => keyBody.Substring(chunk * 6, 6)));
		}

		public static Permit? ParsePermit(string? permitToken)
		{
			// The prefix includes its dot, so a valid token splits into exactly three segments:
			// the fixed tag, payload and signature.
			if (string.IsNullOrEmpty(permitToken) || !permitToken.StartsWith(PermitPrefix, StringComparison.Ordinal))
			{
				return null;
			}
			string[] parts = permitToken.Split('.');
			if (parts.Length != 3)
			{
				return null;
			}
			try
			{
				// Segments use URL-safe Base64 without padding; a malformed one throws
				// FormatException, which the catch turns into null.
				byte[] payload = DecodeBase64Url(parts[1]);
				byte[] signature = DecodeBase64Url(parts[2]);
				// The signed bytes are the ASCII prefix followed by the raw payload, and
				// verification happens before any JSON is parsed, so a payload that fails it is
				// not read.
				if (!Ed25519Curve.Verify(GetPublicKey(), ((IEnumerable<byte>)Encoding.ASCII.GetBytes(SignaturePrefix)).Concat(payload).ToArray(), signature))
				{
					return null;
				}
				JsonDocument jsonDocument = JsonDocument.Parse(payload);
				try
				{
					JsonElement rootElement = jsonDocument.RootElement;
					JsonElement jsonElement = rootElement.GetProperty("v");
					// Only format version 2 is accepted, even with a valid signature; a
					// non-numeric v throws InvalidOperationException and ends in null.
					if (jsonElement.GetInt32() != 2)
					{
						return null;
					}
					// sub_until may be JSON null and is then kept as null, but the property must
					// exist, or KeyNotFoundException leads to null.
					string? subUntil = ((rootElement.GetProperty("sub_until").ValueKind != JsonValueKind.Null) ? rootElement.GetProperty("sub_until").GetString() : null);
					jsonElement = rootElement.GetProperty("key");
					// A JSON null for key, device or plan becomes an empty string rather than a
					// failure.
					string key = jsonElement.GetString() ?? "";
					jsonElement = rootElement.GetProperty("device");
					string device = jsonElement.GetString() ?? "";
					jsonElement = rootElement.GetProperty("plan");
					string plan = jsonElement.GetString() ?? "";
					jsonElement = rootElement.GetProperty("permit_until");
					// A missing or null date makes ParseDate throw FormatException, caught below.
					DateTime permitUntil = ParseDate(jsonElement.GetString());
					jsonElement = rootElement.GetProperty("issued");
					// The Permit also keeps the whole token text as received.
					return new Permit(key, device, plan, subUntil, permitUntil, ParseDate(jsonElement.GetString()), permitToken);
				}
				finally
				{
					if (jsonDocument != null)
					{
						((IDisposable)jsonDocument).Dispose();
					}
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException || ex is ArgumentException)
			{
				// Only these exception kinds are turned into null; any other exception from
				// verification or parsing reaches the caller.
				return null;
			}
		}

		/// <summary>
		/// Checked in order: no permit gives Console; now at or after expiry plus 7 days gives
		/// Trace; before expiry and no earlier than issue minus 5 minutes gives Debug; everything
		/// else gives File. E.g. with permit_until on day 30, day 33 gives File and day 37 gives
		/// Trace; issued 10:00 and now 9:50 gives File. Comparisons ignore DateTime.Kind, so now
		/// should be UTC like the parsed dates.
		/// </summary>
		public static OutputKind GetPermitState(Permit? permit, DateTime now)
		{
			if (permit == null)
			{
				return OutputKind.Console;
			}
			if (now >= permit.GetPermitUntil() + ExpiryGrace)
			{
				return OutputKind.Trace;
			}
			if (now < permit.GetPermitUntil() && now >= permit.GetIssued() - ClockSkew)
			{
				return OutputKind.Debug;
			}
			return OutputKind.File;
		}

		/// <summary>
		/// True when now is more than 5 minutes before issue time; otherwise true when under 23
		/// days remain, which includes an expired permit since the difference is negative. E.g. 30
		/// days left gives false, 20 days left gives true.
		/// </summary>
		public static bool NeedsRenewal(Permit permit, DateTime now)
		{
			if (!(now < permit.GetIssued() - ClockSkew))
			{
				return permit.GetPermitUntil() - now < RenewalWindow;
			}
			return true;
		}

	    private static DateTime ParseDate(string? value)
		{
			// A null value throws FormatException; text without an offset is read as UTC and any
			// offset is converted, so results have Kind Utc.
			return DateTime.Parse(value ?? throw new FormatException("no date"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}

		private static byte[] DecodeBase64Url(string value)
		{
			string text = value.Replace('-', '+').Replace('_', '/');
			// Pads to a multiple of four: a 10-character segment gets two '=' to reach 12, an
			// 8-character one none; a length with remainder 1 gets three '=' and still fails to
			// decode.
			text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
			return Convert.FromBase64String(text);
		}
	}

	/// <summary>
	/// Holds the claims from a verified token plus the token text, with value equality over all
	/// seven fields. Most fields have setters that Equals and GetHashCode read, so changing a
	/// Permit while it is a dictionary key or set member changes its hash and lookups stop finding
	/// it.
	/// </summary>
	internal sealed class Permit : IEquatable<Permit>
	{
		private string key;

		private string device;

		private string plan;

		/// <summary>
		/// The only readonly field, assigned by the constructor, the copy constructor or the
		/// SubUntil init accessor.
		/// </summary>
		private readonly string? subUntil;

		private DateTime permitUntil;

		private DateTime issued;

		private string token;

		public Permit(string key, string device, string plan, string? SubUntil, DateTime permitUntil, DateTime issued, string token)
		{
			this.key = key;
			this.device = device;
			this.plan = plan;
			this.subUntil = SubUntil;
			this.permitUntil = permitUntil;
			this.issued = issued;
			this.token = token;
		}

		/// <summary>
		/// Compared in Equals so a Permit equals only another Permit; as the class is sealed this
		/// is always typeof(Permit).
		/// </summary>
		private Type EqualityContract => typeof(Permit);

        public string GetKey()
		{
			return key;
		}

        public void SetKey(string value)
		{
		 key = value;
		}

        public string GetDevice()
		{
			return device;
		}

        public void SetDevice(string value)
		{
		 device = value;
		}

        public string GetPlan()
		{
			return plan;
		}

        public void SetPlan(string value)
		{
		 plan = value;
		}

		public string? SubUntil
		{
			get
			{
				return subUntil;
			}
			init
			{
				subUntil = value;
			}
		}

        public DateTime GetPermitUntil()
		{
			return permitUntil;
		}

        public void SetPermitUntil(DateTime value)
		{
		 permitUntil = value;
		}

        public DateTime GetIssued()
		{
			return issued;
		}

        public void SetIssued(DateTime value)
		{
		 issued = value;
		}

        public string GetToken()
		{
			return token;
		}

        public void SetToken(string value)
		{
		 token = value;
		}

        public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("Permit");
			builder.Append(" { ");
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

        /// <summary>
        /// Appends every field, the full token included, in declaration order; returning true makes
        /// ToString add a space before the closing brace.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
		{
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Key = ");
			builder.Append(GetKey());
			builder.Append(", Device = ");
			builder.Append(GetDevice());
			builder.Append(", Plan = ");
			builder.Append(GetPlan());
			builder.Append(", SubUntil = ");
			builder.Append(SubUntil);
			builder.Append(", PermitUntil = ");
			builder.Append(GetPermitUntil().ToString());
			builder.Append(", Issued = ");
			builder.Append(GetIssued().ToString());
			builder.Append(", Token = ");
			builder.Append(GetToken());
			return true;
		}

        public static bool operator !=(Permit? left, Permit? right)
		{
			return !(left == right);
		}

        /// <summary>
        /// Two nulls are equal; a null left side equals only null; otherwise Equals decides, which
        /// also handles a null right side.
        /// </summary>
        public static bool operator ==(Permit? left, Permit? right)
		{
			if ((object?)left == (object?)right)
			{
				return true;
			}
			if ((object?)left != null)
			{
				return left.Equals(right);
			}
			return false;
		}

        public override int GetHashCode()
		{
			// Folds the type's hash, then each field's hash, with the same multiplier; a null
			// SubUntil contributes 0. Permits equal by Equals hash alike since both read the same
			// seven fields.
			return ((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(key)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(device)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(plan)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(subUntil!)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(permitUntil)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(issued)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(token);
		}

        public override bool Equals(object? obj)
		{
			return Equals(obj as Permit);
		}

        public bool Equals(Permit? other)
		{
			if ((object)this == (object?)other)
			{
				return true;
			}
			// Stops at the first mismatch; strings compare by ordinal content, dates by ticks with
			// Kind ignored.
			if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(key, other.key) && EqualityComparer<string>.Default.Equals(device, other.device) && EqualityComparer<string>.Default.Equals(plan, other.plan) && EqualityComparer<string>.Default.Equals(subUntil, other.subUntil) && EqualityComparer<DateTime>.Default.Equals(permitUntil, other.permitUntil) && EqualityComparer<DateTime>.Default.Equals(issued, other.issued))
			{
				return EqualityComparer<string>.Default.Equals(token, other.token);
			}
			return false;
		}

        public Permit Clone()
		{
			// Copies all seven fields into a new instance; string fields share the same
			// references.
			return new Permit(this);
		}

        private Permit(Permit original)
		{
			key = original.key;
			device = original.device;
			plan = original.plan;
			subUntil = original.subUntil;
			permitUntil = original.permitUntil;
			issued = original.issued;
			token = original.token;
		}

        /// <summary>
        /// Allows positional deconstruction, e.g. var (key, device, _, _, until, _, _) = permit;
        /// </summary>
        public void Deconstruct(out string key, out string device, out string plan, out string? SubUntil, out DateTime permitUntil, out DateTime issued, out string token)
		{
			key = GetKey();
			device = GetDevice();
			plan = GetPlan();
			SubUntil = this.SubUntil;
			permitUntil = GetPermitUntil();
			issued = GetIssued();
			token = GetToken();
		}
	}

	/// <summary>
	/// Holds a server reply's success flag, error text, token and URL; every field can be
	/// reassigned through its setter.
	/// </summary>
	internal sealed class ServerResponse : IEquatable<ServerResponse>
	{
		private bool ok;

		private string error;

		private string token;

		private string url;

		public ServerResponse(bool ok, string error, string token, string url)
		{
			this.ok = ok;
			this.error = error;
			this.token = token;
			this.url = url;
		}

		private Type EqualityContract => typeof(ServerResponse);

        public bool GetOk()
		{
			return ok;
		}

        public void SetOk(bool value)
		{
		 ok = value;
		}

        public string GetError()
		{
			return error;
		}

        public void SetError(string value)
		{
		 error = value;
		}

        public string GetToken()
		{
			return token;
		}

        public void SetToken(string value)
		{
		 token = value;
		}

        public string GetUrl()
		{
			return url;
		}

        public void SetUrl(string value)
		{
		 url = value;
		}

        public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			// Output looks like 'ServerAnswer { Ok = True, Error = ..., Token = ..., Url = ... }'.
			builder.Append("ServerAnswer");
			builder.Append(" { ");
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

        private bool PrintMembers(StringBuilder builder)
		{
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Ok = ");
			builder.Append(GetOk().ToString());
			builder.Append(", Error = ");
			builder.Append(GetError());
			builder.Append(", Token = ");
			builder.Append(GetToken());
			builder.Append(", Url = ");
			builder.Append(GetUrl());
			return true;
		}

        public static bool operator !=(ServerResponse? left, ServerResponse? right)
		{
			return !(left == right);
		}

        /// <summary>
        /// Same null rules as the Permit operator: both null are equal, a null left equals only
        /// null.
        /// </summary>
        public static bool operator ==(ServerResponse? left, ServerResponse? right)
		{
			if ((object?)left == (object?)right)
			{
				return true;
			}
			if ((object?)left != null)
			{
				return left.Equals(right);
			}
			return false;
		}

        public override int GetHashCode()
		{
			// Folds the type hash and then ok, error, token and url in that order; a null string
			// contributes 0.
			return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(ok)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(error)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(token)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(url);
		}

        public override bool Equals(object? obj)
		{
			return Equals(obj as ServerResponse);
		}

        public bool Equals(ServerResponse? other)
		{
			if ((object)this == (object?)other)
			{
				return true;
			}
			// Compares ok, then error, token and URL, returning false at the first mismatch.
			if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<bool>.Default.Equals(ok, other.ok) && EqualityComparer<string>.Default.Equals(error, other.error) && EqualityComparer<string>.Default.Equals(token, other.token))
			{
				return EqualityComparer<string>.Default.Equals(url, other.url);
			}
			return false;
		}

        public ServerResponse Clone()
		{
			return new ServerResponse(this);
		}

        /// <summary>
        /// Private, so Clone is the only way to copy; all four fields are copied as they are.
        /// </summary>
        private ServerResponse(ServerResponse original)
		{
			ok = original.ok;
			error = original.error;
			token = original.token;
			url = original.url;
		}

        public void Deconstruct(out bool ok, out string error, out string token, out string url)
		{
			ok = GetOk();
			error = GetError();
			token = GetToken();
			url = GetUrl();
		}
	}
}
