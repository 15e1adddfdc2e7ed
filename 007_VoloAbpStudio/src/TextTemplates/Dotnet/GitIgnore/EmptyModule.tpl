# ABP Studio
**/.abpstudio/

# Build results
[Bb]in/
[Oo]bj/
[Ll]og/
[Ll]ogs/

# IDE and user files
.vs/
.idea/
*.user
*.suo

# Client-side libraries
node_modules/
**/wwwroot/libs/
