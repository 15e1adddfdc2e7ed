/*
 * Attribute that gives a notification class its name, with static helpers that read that name back
 * from a type.
 */
using System;
using System.Linq;

namespace Volo.Abp.Studio.Notifications;

public class NotificationNameAttribute : Attribute
{
    public string Name { get; }

    public NotificationNameAttribute(string name)
    {
        Name = name;
    }

    public static string GetName<TNotification>()
    {
        return Get(typeof(TNotification));
    }

    public static string Get(Type type)
    {
        // Inherited attributes count, so a subclass without its own attribute takes its base
        // class's name; a type with none at all throws.
        var attr = type.GetCustomAttributes(typeof(NotificationNameAttribute), true).FirstOrDefault() as NotificationNameAttribute;
        if (attr == null)
        {
            throw new ApplicationException("Given notification type must define " + typeof(NotificationNameAttribute).Name + " but it does not!");
        }

        return attr.Name;
    }
}
