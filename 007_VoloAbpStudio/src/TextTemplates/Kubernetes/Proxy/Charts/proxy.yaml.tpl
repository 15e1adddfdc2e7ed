apiVersion: apps/v1
kind: Deployment
metadata:
  name: abp-studio-proxy
  namespace: {{ model.service_namespace }}
spec:
  replicas: 1
  selector:
    matchLabels:
      app: abp-studio-proxy
  template:
    metadata:
      labels:
        app: abp-studio-proxy
    spec:
      containers:
        - name: abp-studio-proxy
          image: {{ "{{" }} .Values.image {{ "}}" }}
          ports:
            - containerPort: {{ "{{" }} .Values.bindPort {{ "}}" }}
          volumeMounts:
            - name: frps-ini
              mountPath: /etc/frp
      volumes:
        - name: frps-ini
          configMap:
            name: abp-studio-proxy-frps-ini
