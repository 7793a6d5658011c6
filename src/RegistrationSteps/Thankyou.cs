/*
 * Final registration step with no checks or actions, so the base class defaults apply.
 */
namespace RegistrationSteps
{
    public class Thankyou : RegistrationStep
    {
    }
}
