/*
 * Names seven kinds of gameplay work, from audio to playfield mesh.
 */
namespace ProjectQuint.Features.Gameplay
{
    internal enum GameplayWorkloadPhase
    {
        Audio, Judgement, Bga, NoteWindow, PlayfieldSubmit, HudSubmit, PlayfieldMesh
    }
}
