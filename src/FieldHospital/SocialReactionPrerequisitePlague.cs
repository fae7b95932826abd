/*
 * Passes while the first player's civilian actors are in the Plague state.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisitePlague : NoActorsSocialReactionPrerequisite
    {
        public override bool Meets()
        {
            return Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Civilians.ActorsStatus == CivilianActorsManager.State.Plague;
        }
    }
}
