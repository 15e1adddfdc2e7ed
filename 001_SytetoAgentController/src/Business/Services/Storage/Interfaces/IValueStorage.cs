namespace Syteto.AgentController.Business.Services.Storage.Interfaces;

public interface IValueStorage
{
    /// <summary>
    /// The stored value under <paramref name="key"/>, or an empty string when none is stored.
    /// </summary>
    string GetSensitiveValue(string key);
}
