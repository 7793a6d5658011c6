/*
 * Optional registration step that takes a device code, typed or scanned. It rejects codes
 * recognised as unknown or as a SKU and registers a cleaned form of the code. Leaving the field
 * empty skips both the check and the registration.
 */
using System;
using UnityEngine;
using Jalvavel.Ozobase;
using eltero;

namespace RegistrationSteps
{
    public class RegisterBit : RegistrationStep
    {
        [SerializeField]
        private UIInput deviceID;

        public void OnScanClicked()
        {
            Scanner.Instance.Scan(scanData =>
            {
                // A cancelled scan arrives as null, so the field keeps whatever it held.
                if(!string.IsNullOrEmpty(scanData))
                {
                    deviceID.value = scanData;
                }
            });
        }

        protected override void Reset()
        {
            deviceID.value = string.Empty;
        }

        protected override string GetStateStepError()
        {
            if(string.IsNullOrEmpty(deviceID.value))
            {
                return null;
            }
            switch (DeviceCodeUtil.GetCodeType(deviceID.value))
            {
                case DeviceCodeUtil.CodeType.Unknown:
                    {
                        return "Looks like you entered a bad device code!";
                    }
                case DeviceCodeUtil.CodeType.SKU:
                    {
                        return "Looks like you the SKU number instead of the device code!";
                    }
                // Serial numbers and any other code type are accepted.
                case DeviceCodeUtil.CodeType.SN:
                    {
                        return null;
                    }
                default:
                    {
                        return null;
                    }
            }
        }

        protected override void PostProcess(RegistrationStep.Context context, Action<string> onResult)
        {
            if(!string.IsNullOrEmpty(deviceID.value))
            {
                OzobaseManager.Inst.Bits.Register(DeviceCodeUtil.CleanDeviceCode(deviceID.value));
            }
            // onResult is called right after Register is started, so the step does not wait on any
            // result from it.
            onResult(null);
        }
    }
}
