namespace DalbeVel.Interfaces
{
    public interface IUpdateApp
    {
        /// <summary>
        /// "" when nothing newer is published; "Actualizando a version ..." when there is.
        /// </summary>
        Task<string> CheckUpdate();
    }
}
