#!/usr/bin/env python3
"""Stand-in for the studio's build server: packs a folder of builds and serves it on this machine.

Each build is a folder holding its BuildReport.json and its files. A desktop build is packed as a
.tgz holding its app folder, as the launcher unpacks it; an Android build's .apk is served as it is.
builds.json lists them all as the launcher reads it: a JSON array of PackageData_Remote.
"""
import argparse
import functools
import http.server
import json
import os
import shutil
import tarfile
import tempfile


def pack(builds, out):
    listing = []
    for folder, _, files in sorted(os.walk(builds)):
        if "BuildReport.json" not in files:
            continue
        with open(os.path.join(folder, "BuildReport.json")) as f:
            report = json.load(f)
        slug = os.path.relpath(folder, builds).replace(os.sep, "/")
        os.makedirs(os.path.join(out, slug), exist_ok=True)
        shutil.copy(os.path.join(folder, "BuildReport.json"), os.path.join(out, slug))
        if report["exePlatformName"] == "Android":
            package = slug + "/" + report["appExeName"]
            shutil.copy(os.path.join(folder, report["appExeName"]), os.path.join(out, package))
        else:
            package = slug + "/" + report["appFolderName"] + ".tgz"
            with tarfile.open(os.path.join(out, package), "w:gz") as tgz:
                tgz.add(folder, arcname=report["appFolderName"])
        listing.append({
            "runtimeBuildReportData": report,
            "remotePackageURLSlug": package,
            "remotePackageSize": os.path.getsize(os.path.join(out, package)),
            "remoteBuildReportURLSlug": slug + "/BuildReport.json",
        })
    with open(os.path.join(out, "builds.json"), "w") as f:
        json.dump(listing, f, indent=1)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8431)
    parser.add_argument("--builds", default=os.path.join(here, "builds"))
    parser.add_argument("--out", default=tempfile.mkdtemp(prefix="build-server-"))
    args = parser.parse_args()
    pack(args.builds, args.out)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.out)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    print(f"Serving {args.out} on http://127.0.0.1:{args.port}/builds.json", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
