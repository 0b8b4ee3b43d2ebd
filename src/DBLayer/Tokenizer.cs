/*
 * Packs a user's login, password, UTC offset, device serials, view window, three path strings and
 * an optional numeric id into newline-separated text, encrypts it through IEncryptor into a token,
 * and parses such a token back into the same fields. Two constructors build tokens, one from
 * direct arguments and one from MakeTokenModel, and the third decrypts and splits one. The line
 * order is the contract between them: login, password, offset minutes, Base64 serials, from ticks,
 * to ticks, carPath, geoPathFilter, geoPathShow, then IDC.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Shared;
using DBLayer.Interfaces;

namespace DBLayer
{
    public sealed class Tokenizer
    {
        public readonly string Token;

        public readonly string Login;
        public readonly string Pass;
        public readonly TimeSpan UTCOffset;
        public readonly Int32[] Serials;

        public readonly string carPath;
        public readonly string geoPathFilter;
        public readonly string geoPathShow;

        public readonly DateTime? SFrom;
        public readonly DateTime? STo;
        public readonly Int32 IDC;

        /// <summary>
        /// Builds a token with no device serials, so the fourth line stays empty; the view window
        /// comes from userRestrictions when given. An absent window end is written as 0 ticks,
        /// which the parsing constructor reads back as null.
        /// </summary>
        public Tokenizer(IEncryptor encryptor, string login, string pass, TimeSpan utcoffset, UserRestrictions userRestrictions, Int32? idc)
        {
            this.Login = login;
            this.Pass = pass;
            this.UTCOffset = utcoffset;
            this.SFrom = userRestrictions?.ViewFrom;
            this.STo = userRestrictions?.ViewTo;
            this.IDC = idc ?? 0;
            string content = Login + "\n" + Pass + "\n" + ((int)this.UTCOffset.TotalMinutes).ToString() + "\n\n" + (SFrom?.Ticks ?? 0).ToString() +
              "\n" + (STo?.Ticks ?? 0).ToString() + "\n" + (string.IsNullOrEmpty(carPath) ? "" : carPath.Trim())
             + "\n" + (string.IsNullOrEmpty(geoPathFilter) ? "" : geoPathFilter.Trim())
             + "\n" + (string.IsNullOrEmpty(geoPathShow) ? "" : geoPathShow.Trim());
            // IDC is appended as a tenth line only when supplied; the parser falls back to 0 when
            // that line is absent or not a number.
            if (idc != null) content += "\n" + idc.Value;
            Token = encryptor.Encrypt(content);
        }

        /// <summary>
        /// Runs the general constructor first, then reassigns the window, paths and Token so that
        /// the token written here also carries the serials.
        /// </summary>
        public Tokenizer(IEncryptor encryptor, MakeTokenModel from) : this(encryptor, from.SLogin, from.SPass, TimeSpan.FromMinutes(from.UTCOffset), null, null)
        {
            this.Serials = from.SDevices;
            // Converts the model's local time to UTC by subtracting the offset: with UTCOffset
            // 180, a parsed 12:00 becomes 09:00.
            this.SFrom = string.IsNullOrEmpty(from.SFrom) ? null : from.SFrom.parseDT().AddMinutes(-from.UTCOffset);
            this.STo = string.IsNullOrEmpty(from.STo) ? null : from.STo.parseDT().AddMinutes(-from.UTCOffset);

            // Each serial becomes 4 bytes from BitConverter and the joined bytes are
            // Base64-encoded, so two serials give 8 bytes; a null or empty list leaves the line
            // empty. Aggregate needs at least one element, which the Any check guarantees.
            string devices = Serials != null && Serials.Any() ?
              Convert.ToBase64String(Serials.Select(p => BitConverter.GetBytes(p)).Aggregate((acc, sel) => acc.Concat(sel).ToArray())) : "";

            this.carPath = from.carPath ?? "";
            this.geoPathFilter = from.geoPathFilter ?? "";
            this.geoPathShow = from.geoPathShow ?? "";

            string content = Login + "\n" + Pass + "\n" + ((int)UTCOffset.TotalMinutes).ToString() + "\n" + devices + "\n" + (SFrom?.Ticks ?? 0).ToString() +
               "\n" + (STo?.Ticks ?? 0).ToString() + "\n" + (string.IsNullOrEmpty(carPath) ? "" : carPath.Trim())
               + "\n" + (string.IsNullOrEmpty(geoPathFilter) ? "" : geoPathFilter.Trim())
               + "\n" + (string.IsNullOrEmpty(geoPathShow) ? "" : geoPathShow.Trim());
            Token = encryptor.Encrypt(content);
        }

        /// <summary>
        /// Parses a token. Any failure, such as bad hex, a failed decryption, a missing to-ticks
        /// line or a non-numeric field, is caught and traced, leaving the fields read so far set
        /// and the rest at their defaults (null or zero), so callers still get an object for an
        /// unreadable token.
        /// </summary>
        public Tokenizer(IEncryptor encryptor, string token)
        {
            try
            {
                var strs = new Queue<string>(encryptor.Decrypt(token).Split(new string[] { "\n" }, StringSplitOptions.None));
                this.Login = strs.Dequeue();
                this.Pass = strs.Dequeue();
                // A token without an offset line yields a zero offset.
                this.UTCOffset = TimeSpan.FromMinutes(strs.Any() ? int.Parse(strs.Dequeue()) : 0);
                this.Serials = new int[] { };
                if (strs.Any())
                {
                    using (var ms = new MemoryStream(Convert.FromBase64String(strs.Dequeue())))
                    using (var br = new BinaryReader(ms))
                    {
                        // Reads one Int32 per 4 bytes of the decoded line, little-endian as
                        // BinaryReader defines; an empty line decodes to no bytes and leaves
                        // Serials empty.
                        this.Serials = Enumerable.Range(0, (int)ms.Length / 4).Select(p => br.ReadInt32()).ToArray();
                    }
                }

                if (strs.Any())
                {
                    // Once the from line exists the to line is dequeued without a check, so a
                    // token that ends after the from ticks throws into the catch. Zero ticks mean
                    // no bound and leave the value null; nonzero ticks are marked UTC.
                    var fromTicks = long.Parse(strs.Dequeue());
                    if (fromTicks > 0) this.SFrom = new DateTime(fromTicks, DateTimeKind.Utc);
                    var toTicks = long.Parse(strs.Dequeue());
                    if (toTicks > 0) this.STo = new DateTime(toTicks, DateTimeKind.Utc);

                    // Trailing lines are optional, so shorter tokens still parse; the paths keep
                    // the text as stored, which the building constructors trimmed.
                    if (strs.Any()) this.carPath = strs.Dequeue();

                    if (strs.Any()) this.geoPathFilter = strs.Dequeue();

                    if (strs.Any()) this.geoPathShow = strs.Dequeue();

                    if (strs.Any()) { IDC = int.TryParse(strs.Dequeue(), out var res) ? res : 0; }
                } 
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Can't parse token of length: " + (token?.Length ?? 0), nameof(Tokenizer));
                Trace.WriteLine("Can't parse token: " + ex.Message, nameof(Tokenizer));
            }
        }

        /// <summary>
        /// Summary for logs; the password is left out.
        /// </summary>
        public override string ToString() => Login + ": (UTCOffset=" + UTCOffset.ToString() + "), SFrom/STo: " + SFrom.ToString() + "/" + STo.ToString();
    }

    public class MakeTokenModelEx
    {
        public string id { get; set; }
        public int iduser { get; set; }
        public int tokenId { get; set; }
        public Guid tokenGuid { get; set; }
        public int[] carIDs { get; set; }
        public bool objTrack { get; set; }
        public int[] geoFilterIDs { get; set; }
        public int[] geoViewIDs { get; set; }
        public bool geoViewIcons { get; set; }
        public bool geoViewLabels { get; set; }
        public string SD { get; set; }
        public string ED { get; set; }
        public string VSD { get; set; }
        public string VED { get; set; }
        public string[] statuses { get; set; }
    }

    /// <summary>
    /// Input for the second constructor: SFrom and STo are invariant-culture date strings in local
    /// time, and UTCOffset is the offset in minutes used to convert them to UTC.
    /// </summary>
    public sealed class MakeTokenModel
    {
        public string SLogin { get; set; }
        public string SPass { get; set; }
        public int SOffset { get; set; }
        public int[] SDevices { get; set; }
        public string SFrom { get; set; }
        public string STo { get; set; }
        public string geoPathFilter { get; set; }
        public string geoPathShow { get; set; }

        public string carPath { get; set; }

        public int UTCOffset { get; set; }
    }
}
