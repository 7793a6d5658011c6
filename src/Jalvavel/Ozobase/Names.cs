/*
 * Reserves display names within a domain and maps between names and ids both ways under
 * name/domains/{domain}. A name is valid only if it is already trimmed, is 2 to 64 characters long
 * and contains only ASCII letters, digits and spaces. It is stored under a normalized key that is
 * lowercased and stripped of everything except letters and digits, so "Ozo Bot" and "ozobot" share
 * one key. Reservation writes the name entry and the id entry in one multi-path update. Lookups
 * are single reads that report a default value or Error on failure, and display-name watches use
 * the shared FirebaseValueSubscriptions registry.
 */
using System;
using EvFirebase;

using System.Text;
using System.Text.RegularExpressions;

namespace Jalvavel.Ozobase
{

    public class Names
    {
        /// <summary>
        /// Reports Error both for an invalid name and for a failed read. Reports InUse whenever the
        /// normalized key exists, including when the asking id already holds that name.
        /// </summary>
        public void CheckIfNameIsAvailable(Domains domain, string name, Action<UsernameAvailabilityResults> onFinish)
        {
            if(IsValidName(name))
            {
                NameRef(domain, NormalizedName(name)).SingleValueChangeIfConnected((snap, err) =>
                {
                    if(err != null)
                        onFinish(UsernameAvailabilityResults.Error);
                    else
                        onFinish(snap.Exists ? UsernameAvailabilityResults.InUse : UsernameAvailabilityResults.Available);
                });
            }
            else
            {
                onFinish(UsernameAvailabilityResults.Error);
            }
        }

        public void Reserve(Domains domain, string name, string id, Action<bool> onFinish)
        {
            if(IsValidName(name))
            {
                var normalizedName = NormalizedName(name);

                // namePair is stored under names/{normalized} and points back to the id; idPair is
                // stored under ids/{id} and holds the display and normalized forms.
                var namePair = Newtonsoft.Json.JsonConvert.SerializeObject(new  IdInfo() {  display = name, id = id });
                var idPair = Newtonsoft.Json.JsonConvert.SerializeObject(new NameInfo() {  display = name, normalized = normalizedName });

                // Paths are relative to the domain node. For name "Ozo Bot" and id "u1",
                // names/ozobot gets {"display":"Ozo Bot","id":"u1"} and ids/u1 gets
                // {"display":"Ozo Bot","normalized":"ozobot"}. Availability is not read here, and
                // both entries are written as given.
                var childPaths = new System.Collections.Generic.Dictionary<string, string>()
                { 
                    { "names/" + normalizedName, namePair },
                    { "ids/" + id,idPair }
                };

                DomainRef(domain).UpdateJsonChildrenifConnected(childPaths,
                (dref, derr) =>
                {
                    onFinish(derr == null);
                }, onFinish == null);
            }
            else
            {
                // An invalid name reports false without touching the database.
                if(onFinish != null)
                    onFinish(false);
            }
        }

        public void FindIdByName(Domains domain, string name, Action<IdInfo> onFinish)
        {
            // The name is normalized but not validated before lookup. On a read error, the
            // callback receives a default IdInfo whose fields are null.
            NameRef(domain, NormalizedName(name)).SingleValueChangeIfConnected((snap, err) =>
            {
                if(err != null)
                    onFinish(default(IdInfo));
                else
                    onFinish(snap.DeserializeObject<IdInfo>());
            });
        }

        public void FindNameById(Domains domain, string id, Action<NameInfo> onFinish)
        {
            IdRef(domain, id).SingleValueChangeIfConnected((snap, err) =>
            {
                if(err != null)
                    onFinish(default(NameInfo));
                else
                    onFinish(snap.DeserializeObject<NameInfo>());
            });
        }

        public void SubscribeToName(Domains domain, string id, Action<string, string> onResult)
        {
            // Watches ids/{id}/display, so a later Reserve for the same id reaches the handler
            // with the new display name.
            FirebaseValueSubscriptions<String>.Subscribe(IdToDisplayRef(domain, id), onResult);
        }

        public void UnSubscribeFromName(Domains domain, string id, Action<string, string> onResult)
        {
            // A null or empty id removes the handler from all of its value subscriptions, not from
            // a single reference.
            if(string.IsNullOrEmpty(id))
                FirebaseValueSubscriptions<String>.UnSubscribeAll(onResult);
            else
                FirebaseValueSubscriptions<String>.UnSubscribe(IdToDisplayRef(domain, id), onResult);
        }

        /// <summary>
        /// For example, "Ozo Bot" passes. " Ozo" fails the trim check, "a" is too short and "Ozo!"
        /// fails the pattern. Because the pattern allows only letters, digits and spaces,
        /// normalization here can only remove spaces and change case.
        /// </summary>
        public static bool IsValidName(string name)
        {
            if(String.IsNullOrEmpty(name))
                return false;
            
            var normalizedName = NormalizedName(name);
            
            return (name == name.Trim() &&
                    name.Length >= 2 &&
                    name.Length <= 64 &&
                    nameTest.IsMatch(name) &&
                    normalizedName.Length >= 2 &&
                    normalizedName.Length <= 64);
        }

        /// <summary>
        /// Null is treated as empty. For example, "Ozo-Bot 7" is lowercased and trimmed to "ozo-bot
        /// 7", then rebuilt as "ozobot7". A string made only of letters and digits skips the
        /// rebuild and is returned as lowercased. ToLower uses the current culture.
        /// </summary>
        public static string NormalizedName(string name)
        {
            name = name ?? string.Empty;
            string result = name.ToLower().Trim();

            bool isMangled = false;
            foreach(var c in result)
            {
                if(!Char.IsLetterOrDigit(c))
                {
                    isMangled = true;
                    break;
                }
            }

            if(isMangled)
            {
                var builder = new StringBuilder();                
                foreach(var c in result)
                {
                    if(Char.IsLetterOrDigit(c))
                    {
                        builder.Append(c);
                    }
                }

                result = builder.ToString();
            }

            return result;
        }

        /// <summary>
        /// The member name, lowercased, is the path segment, so Usernames maps to
        /// name/domains/usernames.
        /// </summary>
        public enum Domains
        {
            Usernames
        }

        public enum UsernameAvailabilityResults
        {
            Available,
            InUse,
            Error
        }

        public struct IdInfo
        {
            public string display;
            public string id;
        }

        public struct NameInfo
        {
            public string display;
            public string normalized;
        }

        /// <summary>
        /// Matches ASCII letters, digits and spaces only, so names with other letters are rejected
        /// even though NormalizedName would keep those letters.
        /// </summary>
        private static Regex nameTest = new Regex("^[a-zA-Z0-9 ]+$");

        private static IDatabaseReference DomainRef(Domains domain)
		{
			// Every name and id path for a domain hangs off this node.
			return Account.DatabaseRoot.Child("name/domains").Child(domain.ToString().ToLower());
		}

        private static IDatabaseReference NamesRef(Domains domain)
		{
			return DomainRef(domain).Child("names");
		}

        private static IDatabaseReference NameRef(Domains domain, string normalizedName)
		{
			return NamesRef(domain).Child(normalizedName);
		}

        private static IDatabaseReference IdRef(Domains domain, string id)
		{
			return DomainRef(domain).Child("ids").Child(id);
		}

        private static IDatabaseReference IdToDisplayRef(Domains domain, string id)
        {
            // The display field of the NameInfo stored by Reserve.
            return IdRef(domain, id).Child("display");
        }
    }
}
