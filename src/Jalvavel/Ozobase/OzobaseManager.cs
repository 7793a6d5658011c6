/*
 * Scene object that creates and exposes the single set of backend submodules. The first instance
 * to wake becomes Inst, builds each submodule and survives scene loads; other code reaches
 * everything through OzobaseManager.Inst.
 */
using UnityEngine;

namespace Jalvavel.Ozobase
{
    /// <summary>
    /// This is the starting point for accessing all of the Ozobase/Firebase infrastructure.
    /// It holds references to submodules for authenticaion, file storage, name registration, user, leaderboards, etc.
    /// </summary>
    public class OzobaseManager : MonoBehaviour
    {
        public Ozobase.Names Names { get; private set; }

        public Ozobase.Account Account { get; private set; }

        public Ozobase.Users Users { get; private set; }

        public Ozobase.Friends Friends { get; private set; }

        public Ozobase.Evos Evos { get; private set; }

        public Ozobase.Bits Bits { get; private set; }

        public Ozobase.Leaderboards Leaderboards { get; private set; }

        public Ozobase.Assets Assets { get; private set; }

        public Ozobase.UserContent UserContent { get; private set; }

        public Ozobase.Messaging Messaging { get; private set; }

        public Ozobase.Misc Misc { get; private set; }

        public static OzobaseManager Inst { get; private set; }



        private void Awake()
        {
            // A later instance leaves Inst untouched, and its own submodule properties stay null.
            if (Inst == null)
            {
                // Inst is assigned before the submodules are built because constructors such as
                // the one in Users read OzobaseManager.Inst.Account. For the same reason, Account
                // must be created before Users.
                Inst = this;
                Names = new Ozobase.Names();
                Account = new Ozobase.Account();
                Users = new Ozobase.Users();
                Friends = new Ozobase.Friends();
                Evos = new Ozobase.Evos();
                Bits = new Ozobase.Bits();
                Leaderboards = new Ozobase.Leaderboards();
                Assets = new Ozobase.Assets();
                UserContent = new Ozobase.UserContent();
                Messaging = new Ozobase.Messaging();
                Misc = new Ozobase.Misc();

                // Keeps the object, and with it Inst, alive across scene loads.
                DontDestroyOnLoad(gameObject);
            }
        }
    }
}
