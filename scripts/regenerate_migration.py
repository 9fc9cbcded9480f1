#!/usr/bin/env python3
"""Regenerates Up, BuildTargetModel and the model snapshot of the migration InitialCreate from the
current model with dotnet-ef, keeping the class, its id 20260312100534_InitialCreate and its Down.
Run from the repository root: python3 scripts/regenerate_migration.py"""
import glob, os, re, shutil, subprocess, tempfile

M = "MibeNexService/Migrations/"
kept = {f: open(M + f, encoding="utf-8-sig").read() for f in ("InitialCreate.cs", "InitialCreate.Designer.cs")}
aside = tempfile.mkdtemp()
for f in os.listdir(M):
    shutil.move(M + f, aside)
try:
    subprocess.run(["dotnet", "tool", "restore"], check=True)
    subprocess.run(["dotnet", "ef", "migrations", "add", "InitialCreate", "--project", "MibeNexService",
                    "--output-dir", "../" + M, "--namespace", "MibeNexService.Migrations"], check=True)
except BaseException:
    for f in os.listdir(aside):
        shutil.move(os.path.join(aside, f), M + f)
    raise

def member(text, start, end):
    i = text.index(start)
    return text[i:text.index(end, i)]

generated = open(glob.glob(M + "*_InitialCreate.cs")[0], encoding="utf-8-sig").read()
up = member(generated, "        /// <inheritdoc />\n        protected override void Up(", "        /// <inheritdoc />\n        protected override void Down(")
up = "\n".join(l[4:] if l.startswith("    ") else l for l in up.split("\n"))
code = kept["InitialCreate.cs"]
old_up = re.search(r"    /// <inheritdoc />\n    protected override void Up\(.*?(?=    /// <inheritdoc />\n    protected override void Down\()", code, re.S)
code = code.replace(old_up.group(0), up) if old_up else code

designer = open(glob.glob(M + "*_InitialCreate.Designer.cs")[0], encoding="utf-8-sig").read()
model = member(designer, "        /// <inheritdoc />\n        protected override void BuildTargetModel", "\n    }\n}") + "\n"
kept_designer = kept["InitialCreate.Designer.cs"]
old_model = member(kept_designer, "        /// <inheritdoc />\n        protected override void BuildTargetModel", "\n    }\n}") + "\n"
kept_designer = kept_designer.replace(old_model, model)

for f in glob.glob(M + "*_InitialCreate*.cs"):
    os.remove(f)
for f in glob.glob("MibeNexService/**/AppDbContextModelSnapshot.cs", recursive=True):
    shutil.move(f, M + "AppDbContextModelSnapshot.cs")
shutil.rmtree("MibeNexService/MibeNexService", ignore_errors=True)
open(M + "InitialCreate.cs", "w").write(code)
open(M + "InitialCreate.Designer.cs", "w").write(kept_designer)
print("Regenerated. Add a DropTable to Down for each new table.")
