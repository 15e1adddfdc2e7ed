{{ model.namespaces }}
using {{ model.base_class_namespace }};

namespace {{ model.namespace }};

public partial class {{ model.class_name }} : {{ model.base_class_name }}
{
    public {{ model.class_name }}({{ model.constructor_parameters }})
        : base({{ model.constructor_values }})
    {
    }
}
