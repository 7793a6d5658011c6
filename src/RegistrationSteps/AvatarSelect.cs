/*
 * Registration step where the user picks an avatar from the child or adult icon set, and whose
 * PostProcess sends every collected context field to the account registration call. OnIsVisible
 * fills the avatar slots and clears the choice. OnAvatarSelect records the picked icon's ID and
 * highlights it. GetStateStepError blocks Next until something is picked.
 */
using UnityEngine;

namespace RegistrationSteps
{
    public class AvatarSelect : RegistrationStep
    {
        [SerializeField]
        private Color defaultColor;
        [SerializeField]
        private Color highlightColor;

        [SerializeField]
        private GameObject avatars;

        private string selectedAvatar;


        public void OnAvatarSelect(GameObject obj)
        {
            var uiTexture = obj.GetComponent<UITexture>();
            foreach (var icon in UserAvatarIcons.Inst.AllIcons)
            {
                // A click is matched by texture against every icon, big or small; a texture
                // matching no icon leaves the previous choice unchanged.
                if (icon.Big == uiTexture.mainTexture || icon.Small == uiTexture.mainTexture)
                {
                    selectedAvatar = icon.ID;
                    HighlightSprite(obj);
                }
            }
        }

        protected override void OnIsVisible(RegistrationStep.Context context)
        {

            int i = 0;
            var icons = context.IsChild ? UserAvatarIcons.Inst.ChildIcons : UserAvatarIcons.Inst.AdultIcons;
            foreach (var icon in icons)
            {
                // Slots are filled in icon order, so the avatars object needs at least as many
                // children as the chosen icon set.
                var avatar = avatars.transform.GetChild(i++).GetComponent<UITexture>();
                avatar.mainTexture = icon.Big;
            }
            selectedAvatar = null;
            HighlightSprite(null);
        }

        protected override string GetStateStepError()
        {
            return selectedAvatar == null ? "Please select an avatar." : null;
        }

        protected override void PostProcess(RegistrationStep.Context context, System.Action<string> onResult)
        {
            context.Avatar = selectedAvatar;
            Jalvavel.Ozobase.AccountUtil.Register(Jalvavel.Ozobase.OzobaseManager.Inst.Account, context.IsChild, context.Birthdate, context.Username, context.Password, context.Email, context.Avatar, onResult);
        }

        private void HighlightSprite(GameObject targetAvatar)
        {
            foreach(Transform avatar in avatars.transform)
            {
                var btn = avatar.GetComponent<UIButton>();
                btn.defaultColor = avatar.gameObject == targetAvatar ? highlightColor : defaultColor;
            }
        }
    }
}
