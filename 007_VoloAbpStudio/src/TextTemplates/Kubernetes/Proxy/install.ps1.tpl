helm upgrade --install abp-studio-proxy ./abp-studio-proxy -n {{ model.service_namespace }} --create-namespace --kube-context $Context
